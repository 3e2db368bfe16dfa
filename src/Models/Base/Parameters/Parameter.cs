using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsaren.Models.Base.Parameters
{
    /// <summary>
    /// A named setting; ValueChanged is raised only when the value really changes. Runtime
    /// parameters are never saved.
    /// </summary>
    public abstract class Parameter
    {
        protected Parameter(string name, bool isRuntime)
        {
            Name = name;
            IsRuntime = isRuntime;
        }

        public string Name { get; }

        public bool IsRuntime { get; }

        public abstract string Text { get; set; }

        public event EventHandler ValueChanged;

        protected void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract class Parameter<T> : Parameter
    {
        private T _value;

        protected Parameter(string name, T value, bool isRuntime)
            : base(name, isRuntime)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (!Equals(_value, value))
                {
                    _value = value;
                    OnValueChanged();
                }
            }
        }
    }

    public class BoolParameter : Parameter<bool>
    {
        public BoolParameter(string name, bool value, bool isRuntime = false)
            : base(name, value, isRuntime)
        {
        }

        public override string Text
        {
            get { return Value.ToString(); }
            set { Value = bool.Parse(value); }
        }
    }

    public class StringParameter : Parameter<string>
    {
        public StringParameter(string name, string value, bool isRuntime = false)
            : base(name, value, isRuntime)
        {
        }

        public override string Text
        {
            get { return Value; }
            set { Value = value; }
        }
    }

    public class ParameterCollection : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public int Count
        {
            get
            {
                lock (_parameters)
                {
                    return _parameters.Count;
                }
            }
        }

        public void Add(Parameter parameter)
        {
            lock (_parameters)
            {
                _parameters.RemoveAll(p => p.Name == parameter.Name);
                _parameters.Add(parameter);
            }
        }

        public T GetItem<T>(string name) where T : Parameter
        {
            return GetItem(name) as T;
        }

        public Parameter GetItem(string name)
        {
            lock (_parameters)
            {
                return _parameters.FirstOrDefault(p => p.Name == name);
            }
        }

        public Parameter TryGetItem(string name)
        {
            return GetItem(name);
        }

        public IEnumerator<Parameter> GetEnumerator()
        {
            lock (_parameters)
            {
                return _parameters.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Parameters that live only while the program runs.
    /// </summary>
    public static class RuntimeParameters
    {
        public static StringParameter CreateStringParameter(string name, string value)
        {
            return new StringParameter(name, value, true);
        }

        public static BoolParameter CreateBoolParameter(string name, bool value)
        {
            return new BoolParameter(name, value, true);
        }
    }
}
