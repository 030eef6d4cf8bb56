// Stand-in for the Cognex DataMan SDK's result collector: each line the reader sends becomes
// one complete result holding a single read string.
using System;
using System.Collections.Generic;

namespace Cognex.DataMan.SDK.Utils
{
    public class SimpleResultId
    {
        public SimpleResultId(ResultTypes type, int id)
        {
            Type = type;
            Id = id;
        }

        public ResultTypes Type { get; private set; }
        public int Id { get; private set; }
    }

    public class SimpleResult
    {
        private readonly string _data;

        public SimpleResult(SimpleResultId id, string data)
        {
            Id = id;
            _data = data;
        }

        public SimpleResultId Id { get; private set; }

        public string GetDataAsString()
        {
            return _data;
        }
    }

    public class ComplexResult
    {
        public ComplexResult(List<SimpleResult> simpleResults)
        {
            SimpleResults = simpleResults;
        }

        public List<SimpleResult> SimpleResults { get; private set; }
    }

    public delegate void ComplexResultCompletedEventHandler(object sender, ComplexResult e);

    public delegate void SimpleResultDroppedEventHandler(object sender, SimpleResult e);

    public class ResultCollector : IDisposable
    {
        private readonly DataManSystem _system;
        private readonly ResultTypes _types;
        private int _nextId;

        public ResultCollector(DataManSystem system, ResultTypes types)
        {
            _system = system;
            _types = types;
            _system.LineRead += OnLineRead;
        }

        public event ComplexResultCompletedEventHandler ComplexResultCompleted;

        public event SimpleResultDroppedEventHandler SimpleResultDropped;

        private void OnLineRead(string line)
        {
            var result = new SimpleResult(new SimpleResultId(ResultTypes.ReadString, ++_nextId), line);
            // A read string that this collector was not asked for cannot complete a result.
            if ((_types & ResultTypes.ReadString) == 0)
            {
                SimpleResultDropped?.Invoke(this, result);
                return;
            }
            ComplexResultCompleted?.Invoke(this, new ComplexResult(new List<SimpleResult> { result }));
        }

        public void Dispose()
        {
            _system.LineRead -= OnLineRead;
        }
    }
}
