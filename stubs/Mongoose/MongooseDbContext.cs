// Stand-in for the host's database context: only the connection string of its database, read from
// the setting "MongooseDbContext", an environment variable or else a connection string in the
// program's config file, in the Entity Framework form the host keeps it in.
using System;
using System.Configuration;

namespace Mongoose.Service.Data
{
    public class MongooseDbContext : IDisposable
    {
        public ObjectContext ObjectContext { get; } = new ObjectContext();

        public void Dispose()
        {
        }
    }

    public class ObjectContext
    {
        public EntityConnection Connection { get; } = new EntityConnection();
    }

    public class EntityConnection
    {
        public string ConnectionString => Environment.GetEnvironmentVariable("MongooseDbContext")
            ?? ConfigurationManager.ConnectionStrings["MongooseDbContext"]?.ConnectionString;
    }
}
