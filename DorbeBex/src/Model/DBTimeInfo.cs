/*
 * Pairs a database name with a timestamp and an update flag; the only constructor sets all three,
 * so the 2000/1/1 field default is always replaced.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorbeBex.Model
{
    /// <summary>
    /// 意义与 MacTimeInfo 一样，改为 dsn+db
    /// </summary>
    [Serializable]
    public class DBTimeInfo
    {
        private string _db;
        /// <summary>
        /// Convert.ToDateTime parses this text with the current culture's date rules.
        /// </summary>
        private DateTime _dte = Convert.ToDateTime("2000/1/1");
        private bool _update = false;

        /// <summary>
        /// Parameters share the field names, so this. is needed; assignment goes through the
        /// properties.
        /// </summary>
        public DBTimeInfo(string _db, DateTime _dte, bool _update)
        {
            this.db = _db;
            this.dte = _dte;
            this.update = _update;
        }

        public string db
        {
            get
            {
                return this._db;
            }
            set
            {
                this._db = value;
            }
        }

        public DateTime dte
        {
            get
            {
                return this._dte;
            }
            set
            {
                this._dte = value;
            }
        }

        public bool update
        {
            get
            {
                return this._update;
            }
            set
            {
                this._update = value;
            }
        }
    }
}
