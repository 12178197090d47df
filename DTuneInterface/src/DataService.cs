/*
 * Data item types built on DataServiceBase: plain int, enum and string items, a wrapper that
 * forwards every member to another item once given one, and a percentage view over a wrapped
 * item's Value and Max. The wrapper re-raises its source's PropertyChanged with the same property
 * name and raises "Value" whenever the source is swapped, so a bound view follows the new source.
 */
using System;
using System.ComponentModel;
using DTuneInterface.VM;

namespace DTuneInterface.DataService
{
    public class pelbenexIntBase : DataServiceBase<int, int>
    {
        public pelbenexIntBase(int value) : base(value)
        {
        }
    }

    public class pelbenexEnumBase<T> : DataServiceBase<T, T>
    {
        public pelbenexEnumBase(T value) : base(value)
        {
        }
    }

    /// <summary>
    /// A string chosen from a list of strings.
    /// </summary>
    public class pelbenexStringList : DataServiceBase<string, string>
    {
    }

    /// <summary>
    /// Stands for the data item it is given: its value, values, validity and changes; holds a
    /// value of its own until it is given one.
    /// </summary>
    public class pelbenexDataWrapper : DataServiceBase<object, object>
    {
        /// <summary>
        /// Protected so pelbenexPercentage can read the source's Max and Value directly; it stays
        /// null until DataService is set.
        /// </summary>
        protected IDataService m_Source;

        public IDataService DataService
        {
            set
            {
                // The old source is unhooked first so its changes stop reaching this wrapper;
                // setting the same source again still raises "Value".
                if (m_Source != null)
                    m_Source.PropertyChanged -= Source_PropertyChanged;
                m_Source = value;
                if (m_Source != null)
                    m_Source.PropertyChanged += Source_PropertyChanged;
                OnPropertyChanged("Value");
            }
        }

        public override object Value
        {
            get { return m_Source != null ? m_Source.Value : base.Value; }
            set
            {
                if (m_Source != null)
                    m_Source.Value = value;
                else
                    base.Value = value;
            }
        }

        public override object Values
        {
            get { return m_Source != null ? m_Source.Values : base.Values; }
            set
            {
                if (m_Source != null)
                    m_Source.Values = value;
                else
                    base.Values = value;
            }
        }

        public override int Count
        {
            get { return m_Source != null ? m_Source.Count : base.Count; }
        }

        public override bool IsValid
        {
            get { return m_Source != null ? m_Source.IsValid : base.IsValid; }
        }

        public override object Max
        {
            get { return m_Source != null ? m_Source.Max : base.Max; }
        }

        public override bool Update()
        {
            // Without a source there is nothing to refresh, and false is returned.
            return m_Source != null && m_Source.Update();
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }
    }

    /// <summary>
    /// The value of the data item it is given, as a percentage (0 to 100, a double) of that
    /// item's Max; Interval is the step the views move it by.
    /// </summary>
    public class pelbenexPercentage : pelbenexDataWrapper
    {
        private double m_Interval = 10d;

        public double Interval
        {
            get { return m_Interval; }
            set { m_Interval = value; }
        }

        private double SourceMax
        {
            get
            {
                // A missing, zero or negative source Max counts as 100, so a plain 0 to 100 item
                // maps one to one.
                double max = m_Source.Max != null ? Convert.ToDouble(m_Source.Max) : 0d;
                return max > 0 ? max : 100d;
            }
        }

        public override object Value
        {
            get
            {
                if (m_Source == null)
                    return base.Value;
                // A source with Max 255 and Value 128 reads as about 50.2, and a null source value
                // reads as 0.
                return m_Source.Value == null ? 0d : Convert.ToDouble(m_Source.Value) * 100d / SourceMax;
            }
            set
            {
                double percent = Convert.ToDouble(value);
                if (m_Source != null)
                    m_Source.Value = (int)Math.Round(percent * SourceMax / 100d);
                else
                    base.Value = percent;
            }
        }

        public override object Max
        {
            get { return 100d; }
        }
    }
}
