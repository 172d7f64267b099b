using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json.Linq;

namespace FenreVik.Source
{
    /// <summary>
    /// A snapshot of one Home Assistant entity: the fields that matter plus the
    /// full attributes object as received.
    /// </summary>
    public class HaEntityState
    {
        public HaEntityState(string entityId, string state, string friendlyName, List<string> supportedColorModes, int? brightness)
        {
            EntityId = entityId;
            State = state;
            // Fall back to the entity id so the name is never empty in output. An empty
            // friendly_name counts as missing too.
            FriendlyName = string.IsNullOrEmpty(friendlyName) ? entityId : friendlyName;
            SupportedColorModes = supportedColorModes;
            Brightness = brightness;
        }

        public string EntityId { get; private set; }
        public string State { get; private set; }
        public string FriendlyName { get; private set; }

        /// <summary>
        /// supported_color_modes from the entity's attributes, or null when the entity
        /// did not report any.
        /// </summary>
        public List<string> SupportedColorModes { get; private set; }

        public int? Brightness { get; private set; }

        /// <summary>
        /// The mode the light is currently in: attributes.color_mode, or null when it
        /// is absent or not a string.
        /// </summary>
        public string ColorMode { get; private set; }

        /// <summary>
        /// Hue and saturation as reported in attributes.hs_color; set only when it
        /// holds exactly two values.
        /// </summary>
        public double? HueDegrees { get; private set; }
        public double? SaturationPercent { get; private set; }

        /// <summary>
        /// Colour temperature in Kelvin: attributes.color_temp_kelvin, together
        /// with the light's own supported range (min_color_temp_kelvin /
        /// max_color_temp_kelvin).
        /// </summary>
        public long? ColorTempKelvin { get; private set; }
        public long? MinKelvin { get; private set; }
        public long? MaxKelvin { get; private set; }

        /// <summary>
        /// attributes.device_class, or null when the integration did not report one.
        /// </summary>
        public string DeviceClass { get; private set; }

        /// <summary>
        /// attributes.current_position, rounded to a whole number. Null whenever the
        /// device does not report a position.
        /// </summary>
        public int? CurrentPosition { get; private set; }

        /// <summary>
        /// attributes.supported_features, the feature bitmask, rounded to a whole number.
        /// </summary>
        public long? SupportedFeatures { get; private set; }

        /// <summary>
        /// The entity's attributes object, verbatim.
        /// </summary>
        public JObject Attributes { get; private set; }

        /// <summary>
        /// True when attributes.mode is the string "password"; Describe then hides
        /// the state.
        /// </summary>
        public bool IsPassword
        {
            get
            {
                // Attributes is null for entities parsed without an attributes object, and for
                // placeholders built without one.
                var mode = Attributes == null ? null : Attributes["mode"];
                return mode != null && mode.Type == JTokenType.String && (string)mode == "password";
            }
        }

        /// <summary>
        /// Parses one entity state object. Returns null when the element is
        /// malformed in a way the caller should log and skip (no object, no
        /// entity_id) rather than guess.
        /// </summary>
        internal static HaEntityState FromJson(JToken state)
        {
            // Anything other than a JSON object, including arrays and plain values, is skipped.
            if (state == null || state.Type != JTokenType.Object)
            {
                return null;
            }

            string entityId = (string)state["entity_id"];
            // An empty entity_id is rejected the same way as a missing one.
            if (string.IsNullOrEmpty(entityId))
            {
                return null;
            }

            string friendlyName = null;
            List<string> supportedColorModes = null;
            int? brightness = null;
            string colorMode = null;
            double? hueDegrees = null;
            double? saturationPercent = null;
            long? colorTempKelvin = null;
            long? minKelvin = null;
            long? maxKelvin = null;
            string deviceClass = null;
            long? currentPosition = null;
            long? supportedFeatures = null;

            var attributes = state["attributes"];
            if (attributes != null && attributes.Type == JTokenType.Object)
            {
                friendlyName = (string)attributes["friendly_name"];

                var colorModesArray = attributes["supported_color_modes"] as JArray;
                if (colorModesArray != null)
                {
                    supportedColorModes = new List<string>();
                    foreach (var mode in colorModesArray)
                    {
                        // A JSON null entry is added as a null string.
                        supportedColorModes.Add((string)mode);
                    }
                }

                var brightnessNumber = Number(attributes["brightness"]);
                if (brightnessNumber.HasValue)
                {
                    // Math.Round rounds halves to even, so 127.5 becomes 128 and 128.5 also
                    // becomes 128.
                    brightness = (int)Math.Round(brightnessNumber.Value);
                }

                // A non-string color_mode, such as a number, is ignored and not converted.
                colorMode = attributes["color_mode"] != null && attributes["color_mode"].Type == JTokenType.String ? (string)attributes["color_mode"] : null;

                var hs = attributes["hs_color"] as JArray;
                // Any other length leaves both null. If either element is not a number, that side
                // stays null, and Describe then prints neither.
                if (hs != null && hs.Count == 2)
                {
                    hueDegrees = Number(hs[0]);
                    saturationPercent = Number(hs[1]);
                }

                colorTempKelvin = WholeNumber(attributes["color_temp_kelvin"]);
                minKelvin = WholeNumber(attributes["min_color_temp_kelvin"]);
                maxKelvin = WholeNumber(attributes["max_color_temp_kelvin"]);

                // A non-string device_class is ignored in the same way.
                deviceClass = attributes["device_class"] != null && attributes["device_class"].Type == JTokenType.String ? (string)attributes["device_class"] : null;
                currentPosition = WholeNumber(attributes["current_position"]);
                supportedFeatures = WholeNumber(attributes["supported_features"]);

                ((JObject)state).Remove("attributes");
            }

            // The attributes object was detached from the state token above. The caller's token no
            // longer carries attributes after this call, and Attributes holds that same detached
            // object. When attributes is missing or is not an object, Attributes is null.
            return new HaEntityState(entityId, (string)state["state"], friendlyName, supportedColorModes, brightness)
            {
                ColorMode = colorMode,
                HueDegrees = hueDegrees,
                SaturationPercent = saturationPercent,
                ColorTempKelvin = colorTempKelvin,
                MinKelvin = minKelvin,
                MaxKelvin = maxKelvin,
                DeviceClass = deviceClass,
                CurrentPosition = currentPosition == null ? (int?)null : (int)currentPosition.Value,
                SupportedFeatures = supportedFeatures,
                Attributes = attributes as JObject
            };
        }

        internal string Describe()
        {
            // Hide only a real value. "unavailable" and "unknown" still show as they are, so a
            // password entity that is offline reads as offline, not as hidden.
            var sb = new StringBuilder(State == null ? "no state" : IsPassword && State != "unavailable" && State != "unknown" ? "(password, hidden)" : State);
            if (DeviceClass != null)
            {
                sb.Append(", class ").Append(DeviceClass);
            }
            if (CurrentPosition.HasValue)
            {
                sb.Append(", position ").Append(CurrentPosition.Value);
            }
            if (SupportedFeatures.HasValue)
            {
                sb.Append(", features ").Append(SupportedFeatures.Value);
            }
            if (Brightness.HasValue)
            {
                sb.Append(", brightness ").Append(Brightness.Value);
            }
            if (SupportedColorModes != null)
            {
                // An empty list still prints as "modes []", which shows the entity reported the
                // key with no modes.
                sb.Append(", modes [").Append(string.Join(", ", SupportedColorModes.ToArray())).Append("]");
            }
            if (ColorMode != null)
            {
                sb.Append(", mode ").Append(ColorMode);
            }
            if (HueDegrees.HasValue && SaturationPercent.HasValue)
            {
                // Doubles are formatted with the current culture, so the decimal separator follows
                // the machine's settings.
                sb.Append(", hs ").Append(HueDegrees.Value).Append("/").Append(SaturationPercent.Value);
            }
            if (ColorTempKelvin.HasValue)
            {
                sb.Append(", ").Append(ColorTempKelvin.Value).Append(" K");
            }
            if (MinKelvin.HasValue || MaxKelvin.HasValue)
            {
                // A null nullable appends nothing. With only a maximum of 6500, this prints ",
                // range -6500 K".
                sb.Append(", range ").Append(MinKelvin).Append("-").Append(MaxKelvin).Append(" K");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Light placeholder, used before real state is known. It reports "off" with no brightness,
        /// and it keeps the given Kelvin range so colour-temperature limits are available at once.
        /// </summary>
        internal static HaEntityState Placeholder(string entityId, string friendlyName, List<string> supportedColorModes, long minKelvin, long maxKelvin)
        {
            return new HaEntityState(entityId, "off", friendlyName, supportedColorModes, null) { MinKelvin = minKelvin, MaxKelvin = maxKelvin };
        }

        /// <summary>
        /// Placeholder with a null state, which Describe shows as "no state". Position and features
        /// stay null until real data is parsed.
        /// </summary>
        internal static HaEntityState Placeholder(string entityId, string friendlyName, string deviceClass, JObject attributes)
        {
            return new HaEntityState(entityId, null, friendlyName, null, null) { DeviceClass = deviceClass, Attributes = attributes };
        }

        private static double? Number(JToken token)
        {
            // Only JSON numbers count. A numeric string such as "50" gives null, not 50.
            if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
            {
                return (double)token;
            }

            return null;
        }

        private static long? WholeNumber(JToken token)
        {
            var n = Number(token);
            // Rounding is to even, so 2700.5 gives 2700 and 2701.5 gives 2702.
            return n == null ? (long?)null : (long)Math.Round(n.Value);
        }
    }
}
