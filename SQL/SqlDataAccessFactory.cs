/*
 * Maps a Factories value to the matching ISqlDataAccess implementation built on the given
 * connection string; any value outside the three named members, such as a cast integer, gets an
 * ArgumentException.
 */
namespace SQL
{
    public enum Factories
    {
        Infor,
        Optima,
        Base
    }

    public class SqlDataAccessFactory
    {
        public ISqlDataAccess SqlDataAcess(Factories factory, string sqlConnectionString)
        {
            switch (factory)
            {
                case Factories.Base:
                    return new SqlDataAccessBase(sqlConnectionString);
                case Factories.Infor:
                    return new SqlDataAccessInfor(sqlConnectionString);
                case Factories.Optima:
                    return new SqlDataAccessOptima(sqlConnectionString);
                default:
                    throw new System.ArgumentException();
            }
        }
    }
}
