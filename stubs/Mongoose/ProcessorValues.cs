// Stand-in for the host's processor values (Mongoose.Common.Data): named values that processors
// keep between runs. They are held in memory for the process and shared by all its processors; a
// changed value is kept once its source saves it.
using System.Collections.Generic;

namespace Mongoose.Common.Data
{
    public class ProcessorValue
    {
        public string Value { get; set; }
    }

    public interface IDataSource<T>
    {
        void Save();
    }

    public interface IProcessorValueHelper
    {
        ProcessorValue FindOrCreateProcessorValue(string key, string group, string subGroup);
    }

    public class ProcessorValueSource : IDataSource<ProcessorValue>
    {
        private static readonly Dictionary<string, string> Saved = new Dictionary<string, string>();
        private readonly Dictionary<string, ProcessorValue> _handedOut = new Dictionary<string, ProcessorValue>();

        public ProcessorValue FindOrCreate(string key, string group, string subGroup)
        {
            var id = group + "/" + subGroup + "/" + key;
            lock (Saved)
            {
                string value;
                Saved.TryGetValue(id, out value);
                return _handedOut[id] = new ProcessorValue { Value = value };
            }
        }

        public void Save()
        {
            lock (Saved)
            {
                foreach (var pair in _handedOut)
                {
                    Saved[pair.Key] = pair.Value.Value;
                }
                _handedOut.Clear();
            }
        }
    }
}
