// Stand-in for the host's EWS server data (Mongoose.Ews.Server.Data): servers, container items and
// value items in one in-memory store for the process. EwsStore holds the tables
// [dbo].[EwsContainerItems] and [dbo].[EwsValueItems] that the SQL Server stand-in writes, so the
// adapter sees the rows the SQL inserts. No EWS endpoint is served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Ews.Common;
using Mongoose.Ews.Server.Data.Shared;

namespace Ews.Common
{
    // The numbers are the ones the room creation SQL writes into the Type, Writeable, Forceable and
    // State columns for the same kinds of value.
    public enum EwsValueTypeEnum
    {
        DateTime = 0,
        String = 2,
        Integer = 5
    }

    public enum EwsValueWriteableEnum
    {
        ReadOnly = 0
    }

    public enum EwsValueForceableEnum
    {
        NotForceable = 1
    }

    public enum EwsValueStateEnum
    {
        Good = 0
    }
}

namespace Mongoose.Ews.Server.Data.Shared
{
    public class EwsServerMethods
    {
        public bool AcknowledgeAlarmEvents { get; set; }
        public bool ForceValues { get; set; }
        public bool GetAlarmEventTypes { get; set; }
        public bool GetAlarmEvents { get; set; }
        public bool GetAlarmHistory { get; set; }
        public bool GetEnums { get; set; }
        public bool GetHierarchicalInformation { get; set; }
        public bool GetUpdatedAlarmEvents { get; set; }
        public bool UnforceValues { get; set; }
        public bool GetContainerItems { get; set; }
        public bool GetHistory { get; set; }
        public bool GetItems { get; set; }
        public bool GetNotification { get; set; }
        public bool GetValues { get; set; }
        public bool GetWebServiceInformation { get; set; }
        public bool Renew { get; set; }
        public bool SetValues { get; set; }
        public bool Subscribe { get; set; }
        public bool Unsubscribe { get; set; }
    }
}

namespace Mongoose.Ews.Server.Data
{
    /// <summary>
    /// The tables, one list each; the SQL Server stand-in finds a table by its field name.
    /// </summary>
    public static class EwsStore
    {
        private static int _lastId;

        public static readonly List<EwsServer> EwsServers = new List<EwsServer>();
        public static readonly List<EwsContainerItem> EwsContainerItems = new List<EwsContainerItem>();
        public static readonly List<EwsValueItem> EwsValueItems = new List<EwsValueItem>();

        public static int NewId()
        {
            return Interlocked.Increment(ref _lastId);
        }
    }

    public class EwsServer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Realm { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AssemblyFile { get; set; }
        public string ServiceHostType { get; set; }
        public bool IsRunning { get; set; }
        public bool IsAutoStart { get; set; }
        public bool AllowCookies { get; set; }
        public int PageSize { get; set; }
        public string RootContainerItemAlternateId { get; set; }
        public string RootContainerItemDescription { get; set; }
        public EwsServerMethods SupportedMethods { get; set; }
    }

    public class EwsContainerItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public string AlternateId { get; set; }
        public int EwsServerId { get; set; }
        public int? Parent_Id { get; set; }
        public DateTime? ParentChangedAt { get; set; }
        public EwsServer EwsServer => EwsStore.EwsServers.FirstOrDefault(s => s.Id == EwsServerId);
    }

    public class EwsValueItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EwsValueTypeEnum Type { get; set; }
        public string Value { get; set; }
        public EwsValueWriteableEnum Writeable { get; set; }
        public EwsValueStateEnum State { get; set; }
        public string Unit { get; set; }
        public string AlternateId { get; set; }
        public int EwsServerId { get; set; }
        public int? Parent_Id { get; set; }
        public EwsValueForceableEnum Forceable { get; set; }
        public int? Enum_Id { get; set; }
        public DateTime? LastModified { get; set; }
        public DateTime? ParentChangedAt { get; set; }
        public EwsContainerItem Parent => EwsStore.EwsContainerItems.FirstOrDefault(c => c.Id == Parent_Id);
    }

    /// <summary>
    /// Works on one server of the store and on its items.
    /// </summary>
    public class EwsServerDataAdapter : IDisposable
    {
        private EwsServerDataAdapter(EwsServer server)
        {
            Server = server;
        }

        public EwsServer Server { get; }

        public string ServerId => Server.Id.ToString(CultureInfo.InvariantCulture);

        public IEnumerable<EwsContainerItem> ContainerItems => EwsStore.EwsContainerItems.Where(c => c.EwsServerId == Server.Id);

        public IEnumerable<EwsValueItem> ValueItems => EwsStore.EwsValueItems.Where(v => v.EwsServerId == Server.Id);

        public static EwsServerDataAdapter ConnectExisting(string name, string userName, string password)
        {
            var server = EwsStore.EwsServers.FirstOrDefault(s => s.Name == name && s.UserName == userName && s.Password == password);
            if (server == null) throw new ApplicationException($"No EWS server '{name}' accepts these credentials.");
            return new EwsServerDataAdapter(server);
        }

        public static EwsServerDataAdapter ConnectNew(string name, string address, string realm, string userName, string password,
            bool isAutoStart, bool allowCookies, string assemblyFile, string serviceHostType)
        {
            var server = new EwsServer
            {
                Id = EwsStore.NewId(), Name = name, Address = address, Realm = realm, UserName = userName, Password = password,
                IsAutoStart = isAutoStart, AllowCookies = allowCookies, AssemblyFile = assemblyFile, ServiceHostType = serviceHostType
            };
            EwsStore.EwsServers.Add(server);
            return new EwsServerDataAdapter(server);
        }

        public void StartServer()
        {
            Server.IsRunning = true;
        }

        public void ModifyServerIsAutoStart(bool isAutoStart)
        {
            Server.IsAutoStart = isAutoStart;
        }

        public void ModifyServerAllowCookies(bool allowCookies)
        {
            Server.AllowCookies = allowCookies;
        }

        public void ModifyServerPageSize(int pageSize)
        {
            Server.PageSize = pageSize;
        }

        public void ModifyServerRootContainerItemAlternateId(string alternateId)
        {
            Server.RootContainerItemAlternateId = alternateId;
        }

        public void ModifyServerRootContainerItemDescription(string description)
        {
            Server.RootContainerItemDescription = description;
        }

        public void ModifyServerSupportedMethods(EwsServerMethods methods)
        {
            Server.SupportedMethods = methods;
        }

        public EwsValueItem AddValueItem(string alternateId, string name, string description, EwsValueTypeEnum type,
            EwsValueWriteableEnum writeable, EwsValueForceableEnum forceable, EwsValueStateEnum state, string unit = null,
            EwsContainerItem roomFolder = null)
        {
            var item = new EwsValueItem
            {
                Id = EwsStore.NewId(), AlternateId = alternateId, Name = name, Description = description, Type = type,
                Writeable = writeable, Forceable = forceable, State = state, Unit = unit, EwsServerId = Server.Id,
                Parent_Id = roomFolder?.Id, LastModified = DateTime.UtcNow, ParentChangedAt = DateTime.UtcNow
            };
            EwsStore.EwsValueItems.Add(item);
            return item;
        }

        public void ModifyValueItemValue(EwsValueItem item, string value)
        {
            Modify(item, value, item.State);
        }

        public void ModifyValueItemValue(EwsValueItem item, int value)
        {
            Modify(item, value.ToString(CultureInfo.InvariantCulture), item.State);
        }

        public void ModifyValueItemValue(EwsValueItem item, DateTime value)
        {
            Modify(item, value.ToString("s", CultureInfo.InvariantCulture), item.State);
        }

        /// <summary>
        /// Sets the state alone: the item is left with no value.
        /// </summary>
        public void ModifyValueItemValue(EwsValueItem item, EwsValueStateEnum? state)
        {
            Modify(item, null, state ?? item.State);
        }

        private static void Modify(EwsValueItem item, string value, EwsValueStateEnum state)
        {
            item.Value = value;
            item.State = state;
            item.LastModified = DateTime.UtcNow;
        }

        public void Dispose()
        {
        }
    }
}
