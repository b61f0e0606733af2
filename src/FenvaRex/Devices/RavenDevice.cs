/*
 * Models a Raven unit as a ToucanDevice that adds a numeric build id. BuildId parses the string
 * set through XmlBuildId and turns null or non-numeric text into 0.
 */
using System.Collections.Generic;
using FenvaRex.Devices.JSON;
using FenvaRex.Devices.Xml;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using System.Net;

namespace FenvaRex.Devices
{
    internal class RavenDevice : ToucanDevice
    {
        #region Constructors, GDevice members

        public RavenDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> credentials, UnitDataFormat dataFormat)
            : base(address, xmlData, printer, httpAlive, credentials, dataFormat)
        {}
        /// <summary>
        /// Only this class can read the raw string back; outside code sees it through BuildId.
        /// </summary>
        internal string XmlBuildId { private get; set; }

        public override HardwareType HwType { get { return HardwareType.QRaven; } }
        internal int BuildId 
        { 
            // Always want to return an int here.  0 is the proper default, not empty string.
            get
            {
                int id;
                // A null value parses as "0". Example: "42" gives 42, while "abc" fails TryParse
                // and gives 0.
                if (!int.TryParse(XmlBuildId ?? "0", out id))
                    id = 0;
                return id;
            }
        }

        #endregion
    }
}
