using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace DTuneInterface.VM
{
    /// <summary>
    /// A value the views and the plug-ins share, with the list of values it may take.
    /// </summary>
    public interface IPelbenexData
    {
        object Value { get; set; }
        int Count { get; }
    }

    /// <summary>
    /// A data item of a plug-in. Action, when set, is run with each new value.
    /// </summary>
    public interface IDataService : IPelbenexData, INotifyPropertyChanged
    {
        object Values { get; set; }
        bool IsValid { get; }
        object Max { get; }
        IPelbenexCommand Action { get; set; }
        /// <summary>
        /// Reads the value again from where it comes from; false when it could not.
        /// </summary>
        bool Update();
    }

    public interface IPelbenexCommand
    {
        object Execute(object param);
        void ExecuteAsync(object param, Action<object> callback);
    }

    public class pelbenexCommand : IPelbenexCommand
    {
        private readonly Func<object, object> m_Proc;

        public pelbenexCommand(Func<object, object> proc)
        {
            m_Proc = proc;
        }

        public object Execute(object param)
        {
            return m_Proc(param);
        }

        /// <summary>
        /// Runs on a pool thread; the callback, when given, gets the result.
        /// </summary>
        public void ExecuteAsync(object param, Action<object> callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                object result = null;
                try
                {
                    result = m_Proc(param);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }
                if (callback != null)
                    callback(result);
            });
        }
    }

    /// <summary>
    /// A data item holding a TValue, converted on assignment, and a list of TItem values. A
    /// change of either is announced; a change of the value also runs Action.
    /// </summary>
    public class DataServiceBase<TValue, TItem> : IDataService
    {
        protected TValue m_Value;
        protected List<TItem> m_Values;

        public DataServiceBase()
        {
        }

        public DataServiceBase(TValue value)
        {
            m_Value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IPelbenexCommand Action { get; set; }

        public virtual object Value
        {
            get { return m_Value; }
            set
            {
                TValue newValue = ConvertValue(value);
                if (object.Equals(newValue, m_Value))
                    return;

                m_Value = newValue;
                OnPropertyChanged("Value");
                if (Action != null)
                    Action.Execute(m_Value);
            }
        }

        public virtual object Values
        {
            get { return m_Values; }
            set
            {
                m_Values = value == null ? null : ((IEnumerable)value).Cast<object>().Select(v => ConvertItem(v)).ToList();
                OnPropertyChanged("Values");
            }
        }

        public virtual int Count
        {
            get { return m_Values == null ? 0 : m_Values.Count; }
        }

        public virtual bool IsValid
        {
            get { return true; }
        }

        public virtual object Max
        {
            get { return null; }
        }

        public virtual bool Update()
        {
            return false;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        protected static TValue ConvertValue(object value)
        {
            return (TValue)ConvertTo(value, typeof(TValue));
        }

        private static TItem ConvertItem(object value)
        {
            return (TItem)ConvertTo(value, typeof(TItem));
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value);
            return Convert.ChangeType(value, type);
        }
    }

    public class pelbenexBoolBase : DataServiceBase<bool, bool>
    {
        public pelbenexBoolBase(bool value) : base(value)
        {
        }
    }

    public class pelbenexDoubleBase : DataServiceBase<double, double>
    {
        public pelbenexDoubleBase(double value) : base(value)
        {
        }
    }

    public class pelbenexStringBase : DataServiceBase<string, string>
    {
        public pelbenexStringBase()
        {
        }

        public pelbenexStringBase(string value) : base(value)
        {
        }
    }
}
