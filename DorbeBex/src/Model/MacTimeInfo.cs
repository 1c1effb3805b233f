/*
 * Pairs a device's cached record with a timestamp and an update flag, like DBTimeInfo but keyed by
 * an LTPCache object instead of a database name.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorbeBex.Model
{
    /// <summary>
    /// MacTimeInfo：记录机器的时间，用于与机器通信判断是否离线的部分
    /// </summary>
    [Serializable]
    public class MacTimeInfo
    {
        /// <summary>
        /// Holds a reference to the given LTPCache object, so later changes to that object show
        /// through here.
        /// </summary>
        private LTPCache _mac;
        /// <summary>
        /// The 2000/1/1 default is replaced by the constructor, the only way to create an instance.
        /// </summary>
        private DateTime _dte = Convert.ToDateTime("2000/1/1");
        private bool _update = false;

        public MacTimeInfo(LTPCache _mac, DateTime _dte, bool _update)
        {
            this.mac = _mac;
            this.dte = _dte;
            this.update = _update;
        }

        public LTPCache mac
        {
            get
            {
                return this._mac;
            }
            set
            {
                this._mac = value;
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
