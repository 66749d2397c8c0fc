/*
 * Keeps the panel's defaults and the routing service list as user-scoped settings: each property
 * reads and writes the base class's store under its own name, and the base class loads and saves
 * them through its settings provider. One shared instance serves every caller. The travel boundary
 * unit is kept as text and parsed back into a DistanceUnit or a TimeUnit. ResetDefaults rebuilds
 * all but the three service settings from their declared defaults, and Save marks the two list
 * settings changed before the base class writes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using DriveTimeApi;
using DriveTimeApi.Model;
using DriveTime.Model;
using MapInfo.Types.ColorPaletteUtilities;

namespace DriveTime.Properties
{
    /// <summary>The panel's saved defaults and the routing service list, kept in the user's profile.</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        // Kept by Reset on the panel: they are the user's routing services, not panel defaults.
        private static readonly HashSet<string> ServiceSettings = new HashSet<string> { nameof(DT_SERVERS), nameof(DT_DEFAULT_SERVER), nameof(DT_LIAPI_URL) };

        /// <summary>
        /// Synchronized marks the instance so that its value access is locked, and returns that
        /// same object typed as SettingsBase, hence the cast.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each DefaultSettingValue text is turned into the property's type when no saved value
        /// exists, so for an enum it must name a member exactly, here
        /// TravelBoundaryMethodType.Time.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Time")]
        public TravelBoundaryMethodType DT_TRAVELBOUNDARY_METHOD
        {
            // The indexer works on object, so each getter casts back; the key must be the
            // property's own name, which nameof keeps in step when a property is renamed.
            get => (TravelBoundaryMethodType)this[nameof(DT_TRAVELBOUNDARY_METHOD)];
            set => this[nameof(DT_TRAVELBOUNDARY_METHOD)] = value;
        }

        /// <summary>
        /// A DistanceUnit or a TimeUnit, kept in DT_TRAVELBOUNDARY_UNIT_NAME as "Type.Value" so that
        /// the saved text tells which of the two it is.
        /// </summary>
        public Enum DT_TRAVELBOUNDARY_UNIT
        {
            get
            {
                // Example: the default "TimeUnit.Minute" splits into "TimeUnit" and "Minute" and
                // parses to TimeUnit.Minute; the text must hold a dot, or parts[1] is out of
                // range.
                var parts = DT_TRAVELBOUNDARY_UNIT_NAME.Split('.');
                // Any first part other than "DistanceUnit" selects TimeUnit, and Enum.Parse throws
                // if the member name is not in the chosen type.
                var type = parts[0] == nameof(DistanceUnit) ? typeof(DistanceUnit) : typeof(TimeUnit);
                return (Enum)Enum.Parse(type, parts[1]);
            }
            // Writes the value's enum type name, a dot and its member name, e.g. DistanceUnit.Mile
            // is stored as "DistanceUnit.Mile", the form the getter splits.
            set => DT_TRAVELBOUNDARY_UNIT_NAME = $"{value.GetType().Name}.{value}";
        }

        /// <summary>
        /// Browsable(false) hides the raw text from property grids; DT_TRAVELBOUNDARY_UNIT is the
        /// typed view over it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("TimeUnit.Minute"), Browsable(false)]
        public string DT_TRAVELBOUNDARY_UNIT_NAME
        {
            get => (string)this[nameof(DT_TRAVELBOUNDARY_UNIT_NAME)];
            set => this[nameof(DT_TRAVELBOUNDARY_UNIT_NAME)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Driving")]
        public CommuteMode DT_COMMUTEMODE
        {
            get => (CommuteMode)this[nameof(DT_COMMUTEMODE)];
            set => this[nameof(DT_COMMUTEMODE)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Off")]
        public SwitchEnum DT_OVERLAPPING_REGIONS
        {
            get => (SwitchEnum)this[nameof(DT_OVERLAPPING_REGIONS)];
            set => this[nameof(DT_OVERLAPPING_REGIONS)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Off")]
        public SwitchEnum DT_EXCLUDE_HOLES
        {
            get => (SwitchEnum)this[nameof(DT_EXCLUDE_HOLES)];
            set => this[nameof(DT_EXCLUDE_HOLES)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Off")]
        public SwitchEnum DT_EXCLUDE_ISLANDS
        {
            get => (SwitchEnum)this[nameof(DT_EXCLUDE_ISLANDS)];
            set => this[nameof(DT_EXCLUDE_ISLANDS)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0.5")]
        public double DT_OFFROAD_TRAVEL_LIMIT
        {
            get => (double)this[nameof(DT_OFFROAD_TRAVEL_LIMIT)];
            set => this[nameof(DT_OFFROAD_TRAVEL_LIMIT)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Mile")]
        public DistanceUnit DT_OFFROAD_TRAVEL_UNIT
        {
            get => (DistanceUnit)this[nameof(DT_OFFROAD_TRAVEL_UNIT)];
            set => this[nameof(DT_OFFROAD_TRAVEL_UNIT)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("15")]
        public double DT_OFFROAD_TRAVEL_SPEED
        {
            get => (double)this[nameof(DT_OFFROAD_TRAVEL_SPEED)];
            set => this[nameof(DT_OFFROAD_TRAVEL_SPEED)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("MilesPerHour")]
        public SpeedUnit DT_OFFROAD_TRAVEL_SPEED_UNIT
        {
            get => (SpeedUnit)this[nameof(DT_OFFROAD_TRAVEL_SPEED_UNIT)];
            set => this[nameof(DT_OFFROAD_TRAVEL_SPEED_UNIT)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0.5")]
        public double DT_SMOOTHING
        {
            get => (double)this[nameof(DT_SMOOTHING)];
            set => this[nameof(DT_SMOOTHING)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("50")]
        public double DT_LAYER_TRANSLUCENCY
        {
            get => (double)this[nameof(DT_LAYER_TRANSLUCENCY)];
            set => this[nameof(DT_LAYER_TRANSLUCENCY)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DT_MAP_OUTPUT
        {
            get => (bool)this[nameof(DT_MAP_OUTPUT)];
            set => this[nameof(DT_MAP_OUTPUT)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("None")]
        public HistoricTrafficTimeBucketOption DT_HISTORIC_TRAFFIC_TIMEBUCKET
        {
            get => (HistoricTrafficTimeBucketOption)this[nameof(DT_HISTORIC_TRAFFIC_TIMEBUCKET)];
            set => this[nameof(DT_HISTORIC_TRAFFIC_TIMEBUCKET)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("None")]
        public OutputMode DT_OUTPUTMODE
        {
            get => (OutputMode)this[nameof(DT_OUTPUTMODE)];
            set => this[nameof(DT_OUTPUTMODE)] = value;
        }

        /// <summary>One cost per zone, six slots; NaN is an empty zone.</summary>
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfDouble xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><double>5</double><double>10</double><double>15</double><double>NaN</double><double>NaN</double><double>NaN</double></ArrayOfDouble>")]
        public List<double> DT_COSTS
        {
            // The stored list itself is returned, so setting an element changes the saved value
            // without marking it changed, which Save below accounts for. The default holds 5, 10
            // and 15 then three NaN, so a fresh profile has three costs and three empty zones.
            get => (List<double>)this[nameof(DT_COSTS)];
            set => this[nameof(DT_COSTS)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Sequential")]
        public ColorGroupType DT_COLORSCHEME
        {
            get => (ColorGroupType)this[nameof(DT_COLORSCHEME)];
            set => this[nameof(DT_COLORSCHEME)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("SSH5")]
        public string DT_THEME
        {
            get => (string)this[nameof(DT_THEME)];
            set => this[nameof(DT_THEME)] = value;
        }

        /// <summary>The routing servers that the user has added; the cloud routing service is not among them.</summary>
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public List<ServerInfo> DT_SERVERS
        {
            get => (List<ServerInfo>)this[nameof(DT_SERVERS)];
            set => this[nameof(DT_SERVERS)] = value;
        }

        /// <summary>The description of the default routing service; empty for none.</summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DT_DEFAULT_SERVER
        {
            get => (string)this[nameof(DT_DEFAULT_SERVER)];
            set => this[nameof(DT_DEFAULT_SERVER)] = value;
        }

        /// <summary>The cloud routing service's address; by default the stand-in routing server on this machine.</summary>
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:8765/")]
        public string DT_LIAPI_URL
        {
            get => (string)this[nameof(DT_LIAPI_URL)];
            set => this[nameof(DT_LIAPI_URL)] = value;
        }

        /// <summary>Puts the panel's settings back to their defaults; the routing services stay.</summary>
        public void ResetDefaults()
        {
            foreach (SettingsProperty property in Properties)
            {
                // The three service settings are skipped, so a reset keeps the user's server list,
                // default server and service address.
                if (!ServiceSettings.Contains(property.Name))
                {
                    // A fresh SettingsPropertyValue, with nothing loaded into it, yields the
                    // property's declared default; the indexer assignment marks it changed, and
                    // nothing reaches the profile until Save.
                    this[property.Name] = new SettingsPropertyValue(property).PropertyValue;
                }
            }
        }

        public override void Save()
        {
            // A list changed in place (DT_COSTS[i] = x) is not marked changed, and Mono saves only
            // what is marked; .NET Framework saves it either way.
            foreach (var name in new[] { nameof(DT_COSTS), nameof(DT_SERVERS) })
            {
                // The value can be null when no setting has been read yet; a list that was never
                // read cannot have been changed in place, so skipping it loses nothing.
                var value = PropertyValues[name];
                if (value != null)
                {
                    value.IsDirty = true;
                }
            }
            // The base class then writes each value marked changed through the settings provider.
            base.Save();
        }
    }
}
