/*
 * Holds one state or province as a bindable model, with the same change-only notification as
 * JalnevelCountry: values are compared ordinally and the event name equals the property name.
 */
using System;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class JalnevelState : BaseModel
    {
        private string _countrycode;
        public string countrycode
        {
            get { return _countrycode; }
            set
            {
                if (string.Equals(_countrycode, value, StringComparison.Ordinal))
                    return;
                _countrycode = value;
                RaisePropertyChanged("countrycode");
            }
        }

        private string _statecode;
        public string statecode
        {
            get { return _statecode; }
            set
            {
                if (string.Equals(_statecode, value, StringComparison.Ordinal))
                    return;
                _statecode = value;
                RaisePropertyChanged("statecode");
            }
        }

        private string _statename;
        public string StateName
        {
            get { return _statename; }
            set
            {
                if (string.Equals(_statename, value, StringComparison.Ordinal))
                    return;
                _statename = value;
                RaisePropertyChanged("StateName");
            }
        }

        /// <summary>
        /// Shows StateName in lists; StateGroups also sorts rows by this name and groups them by
        /// its first character.
        /// </summary>
        public override string ToString() => StateName;
    }
}
