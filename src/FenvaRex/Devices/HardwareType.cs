using System;
using System.Collections.Generic;
using System.Linq;
using FenvaRex.Firmware;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Contains an enumerated list of hardware types.  Mainly used to determine device types as strings are returned
    /// by the servers.
    /// </summary>
    internal class HardwareType
    {
        /// <summary>
        /// These names are the HwType strings shown to users and used in messages.
        /// </summary>
        public const string OwlName = "Owl";
        public const string DigiName = "Digi";
        public const string EMName = "EM";
        public const string BlackBirdName = "BlackBird";
        public const string QuetzalName = "Quetzal";
        public const string QRavenName = "QRaven";
        public const string RavenName = "Raven";
        public const string UnknownName = "Unknown";

        /// <summary>
        /// Registry filled by the constructor. Static fields are set up in declaration order, so
        /// these collections must be declared above the instances.
        /// </summary>
        private static readonly List<HardwareType> HwTypes = new List<HardwareType>();
        /// <summary>
        /// Maps each console ID string to exactly one type. A duplicate ID throws while the type is
        /// being initialized.
        /// </summary>
        protected static readonly Dictionary<String, HardwareType> ConsoleIdMappings = new Dictionary<String, HardwareType>();

        /// <summary>
        /// "unk" is mapped to Unknown explicitly. Unmapped IDs also resolve here through
        /// GetHardwareTypeFromConsoleId.
        /// </summary>
        public static readonly HardwareType Unknown = new HardwareType(HardwareType.UnknownName, false, new[] { "unk" }); // default unmapped type

        public static readonly HardwareType Owl = new HardwareType(HardwareType.OwlName, false, new[] { "chh" });
        public static readonly HardwareType Digi = new HardwareType(HardwareType.DigiName, false, new[]{"wxg"});
        public static readonly HardwareType EM = new HardwareType(HardwareType.EMName, false, new []{"emx", "em2"});

        /// <summary>
        /// BlackBird, Quetzal and QRaven set BetaLower to true. Raven takes its value from
        /// RavenFirmware.BetaLower.
        /// </summary>
        public static readonly HardwareType BlackBird = new HardwareType(HardwareType.BlackBirdName, true, new[] { "bb1", "bb015", "bb100" });
        public static readonly HardwareType Quetzal = new HardwareType(HardwareType.QuetzalName, true, new[] { "q" }); 
        public static readonly HardwareType QRaven = new HardwareType(HardwareType.QRavenName, true, new[]{"rq"});

        public static readonly HardwareType Raven = new HardwareType(HardwareType.RavenName, RavenFirmware.BetaLower, new[] { "r" });

        /// <summary>
        /// Find a hardware type using the string console ID numbers that are returned.
        /// </summary>
        /// <param name="consoleId"></param>
        /// <returns></returns>
        public static HardwareType GetHardwareTypeFromConsoleId(String consoleId)
        {
            // Lookup is case-sensitive and exact, so "Q" does not match "q". A null ID throws.
            return ConsoleIdMappings.ContainsKey(consoleId) ? ConsoleIdMappings[consoleId] : HardwareType.Unknown;
        }

        /// <summary>
        /// Each instance registers itself at construction. Only the static fields above create
        /// instances, and the protected constructor leaves room for subclasses.
        /// </summary>
        protected HardwareType(String hwType, Boolean betaLower, String[] consoleIDs)
        {
            var similarTypes = HwTypes.FirstOrDefault(a => a.HwType == HwType);
            if (similarTypes != null)
            {
                throw new FenvaRexException(String.Format("Hardware Type {0} is already registered.", similarTypes.HwType));
            }

            // Set after the duplicate check and before registration.
            HwType = hwType;
            BetaLower = betaLower;

            HwTypes.Add(this);

            // add additional console ID's to the mapping to find the right hardware type
            foreach (String consoleID in consoleIDs)
            {
                // A console ID that belongs to two types would make the lookup ambiguous, so
                // registration stops with an error.
                if (ConsoleIdMappings.ContainsKey(consoleID))
                {
                    throw new FenvaRexException(String.Format("Console ID {0} already registered to hardware type {1}.", consoleID, ConsoleIdMappings[consoleID]));
                }

                ConsoleIdMappings.Add(consoleID, this);
            }
        }

        /// <summary>
        /// The Hardware type as a string
        /// </summary>
        public String HwType { get; private set; }

        /// <summary>
        /// True if this device uses firmware version less than some beta Revision (Raven, Quetzal)
        /// </summary>
        public Boolean BetaLower { get; private set; }

        /// <summary>
        /// Hardware type as a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return HwType;
        }
    }
}
