/*
 * Keeps a static catalog of downloadable content, built once by the static constructor. Each
 * DlcData entry holds one DLC code's store identifiers per platform, its localization term keys, a
 * game switch number and whether it belongs to the season pass. process_installed_list takes the
 * platform's list of installed codes and marks matching entries installed_locally. It also counts
 * an installed season pass as installing every entry flagged in_season_pass. It raises the static
 * dlcdata_dirty flag on the first list or on any new install, and Update clears that flag and
 * raises the platform's DLC-changed event. InvalidDlcConfigurationException carries a list of
 * missing codes.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Rpg
{
    public class DlcData : BaseItem
    {
        /// <summary>
        /// Holds one entry per code in all. The static constructor does not set each entry's code
        /// field; process_installed_list copies each key into its value's code on every call.
        /// </summary>
        public static Dictionary<DLC, DlcData> data;
        /// <summary>
        /// Lists the same nine codes that data uses as keys, in a fixed order.
        /// </summary>
        public static List<DLC> all = new List<DLC>
        {
            DLC.DeluxeContent,
            DLC.SeasonPass,
            DLC.DLC1_Survival,
            DLC.DLC2_Quests,
            DLC.fDLC1_Unbreakable,
            DLC.fDLC2_IronMode,
            DLC.fDLC3_RandomWorld,
            DLC.fDLC4_ClassicMode,
            DLC.DLC3_Final,
        };

        public DLC code;

        /// <summary>
        /// These defaults apply to entries that leave a store identifier unset. Every entry in data
        /// sets the steam, nintendo, android and ios identifiers, so ps4_id and xboxlive_id keep
        /// their default text in all of them.
        /// </summary>
        public int steam_id = 9999999;
        public int nintendo_id = 999999;
        public string android_id = "not set";
        public string ios_id = "not set";
        public string ps4_id = "not set";
        public string xboxlive_id = "not set";
        /// <summary>
        /// DeluxeContent, SeasonPass, DLC2_Quests and DLC3_Final reuse desc_term as desc_long_term;
        /// the other five entries have a separate long-description key.
        /// </summary>
        public string name_term = "";
        public string desc_term = "";
        public string desc_long_term = "";

        public LocString description_long;
        public bool hidden;
        /// <summary>
        /// In data, only the four fDLC entries set free_for_premium_platforms, and those same four
        /// use nintendo_id 0; hidden is false in every entry.
        /// </summary>
        public bool free_for_premium_platforms;
        public int locked_icon_id;
        public int installed_game_switch;
        /// <summary>
        /// True for every entry except DeluxeContent; process_installed_list counts these as
        /// installed whenever SeasonPass is in the list.
        /// </summary>
        public bool in_season_pass;

        static DlcData()
        {
            data = new Dictionary<DLC, DlcData>
            {
                { DLC.DeluxeContent, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = false,
                        in_season_pass = false,
                        installed_game_switch = 121,
                        steam_id = 1422060,
                        nintendo_id = 4,
                        android_id = "deluxecontent",
                        ios_id = "DeluxeContent",
                        name_term = "dlc_delux",
                        desc_term = "dlc_delux_descr",
                        desc_long_term = "dlc_delux_descr",
                    }
                },
                { DLC.SeasonPass, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = false,
                        in_season_pass = true,
                        installed_game_switch = 122,
                        steam_id = 1370280,
                        nintendo_id = 999999,
                        android_id = "season_pass",
                        ios_id = "SeasonPass",
                        name_term = "dlc_season",
                        desc_term = "dlc_season_descr",
                        desc_long_term = "dlc_season_descr",
                    }
                },
                { DLC.DLC1_Survival, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = false,
                        in_season_pass = true,
                        installed_game_switch = 123,
                        steam_id = 1519170,
                        nintendo_id = 1,
                        android_id = "dlc1_survival",
                        ios_id = "DLC1_Survival",
                        name_term = "dlc_name1",
                        desc_term = "mod1_descr",
                        desc_long_term = "dlc1_descr_long"
                    }
                },
                { DLC.DLC2_Quests, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = false,
                        in_season_pass = true,
                        installed_game_switch = 209,
                        steam_id = 1857530,
                        nintendo_id = 2,
                        android_id = "dlc_questy",
                        ios_id = "DLC2_Questy",
                        name_term = "dlc_quest",
                        desc_term = "dlc_quests_descr",
                        desc_long_term = "dlc_quests_descr"
                    }
                },
                { DLC.fDLC1_Unbreakable, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = true,
                        in_season_pass = true,
                        installed_game_switch = 124,
                        steam_id = 1541960,
                        nintendo_id = 0,
                        android_id = "dlc2_unbreakable",
                        ios_id = "DLC2_Unbreakable",
                        name_term = "dlc_name2",
                        desc_term = "mod2_descr",
                        desc_long_term = "dlc2_descr_long"
                    }
                },
                { DLC.fDLC2_IronMode, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = true,
                        in_season_pass = true,
                        installed_game_switch = 125,
                        steam_id = 1857510,
                        nintendo_id = 0,
                        android_id = "dlc3_ironnerd",
                        ios_id = "fDLC2_IronNerds",
                        name_term = "dlc_name3",
                        desc_term = "mod3_descr",
                        desc_long_term = "dlc3_descr_long"
                    }
                },
                { DLC.fDLC3_RandomWorld, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = true,
                        in_season_pass = true,
                        installed_game_switch = 129,
                        steam_id = 1857600,
                        nintendo_id = 0,
                        android_id = "dlc4_randomicity",
                        ios_id = "fDLC3_Randomicity",
                        name_term = "dlc_name4",
                        desc_term = "mod4_descr",
                        desc_long_term = "dlc4_descr_long"
                    }
                },
                { DLC.fDLC4_ClassicMode, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = true,
                        in_season_pass = true,
                        installed_game_switch = 130,
                        steam_id = 1857601,
                        nintendo_id = 0,
                        android_id = "dlc5_classicmode",
                        ios_id = "fDLC4_Classicmode",
                        name_term = "dlc_name5",
                        desc_term = "mod5_descr",
                        desc_long_term = "dlc5_descr_long"
                    }
                },
                { DLC.DLC3_Final, new DlcData
                    {
                        hidden = false,
                        free_for_premium_platforms = false,
                        in_season_pass = true,
                        installed_game_switch = 210,
                        steam_id = 2441650,
                        nintendo_id = 3,
                        android_id = "dlc_final",
                        ios_id = "DLC3_GranFatale",
                        name_term = "dlc_final",
                        desc_term = "dlc_final_descr",
                        desc_long_term = "dlc_final_descr"
                    }
                },
            };
        }

        public DlcData() { }

        /// <summary>
        /// Returns android_id on every platform; the other store identifiers are not read here.
        /// </summary>
        public string platform_id
        {
            get {
                return android_id;
            }
        }

        /// <summary>
        /// Returns false for every entry, whatever free_for_premium_platforms holds.
        /// </summary>
        internal bool is_free()
        {
            return false;
        }

        public static void Update()
        {
            // The flag is cleared before the notification, so it resets even when the handler
            // throws; any exception from the handler is swallowed.
            DlcData.dlcdata_dirty = false;
            try
            {
                GamePlatformProxyBase.OnDlcChangedEvent();
            }
            catch { }
        }

        /// <summary>
        /// Marks catalog entries as installed from the platform's list and returns whether any
        /// entry was newly marked. Flags are only set, never cleared, so a code missing from a
        /// later list stays installed. Example: the list [SeasonPass] marks the eight entries with
        /// in_season_pass, SeasonPass itself included, but not DeluxeContent; a second call with
        /// the same list returns false. A null list throws on the first Contains.
        /// </summary>
        public static bool process_installed_list(List<DLC> list_installed_dlc)
        {
            bool changed = false;
            foreach (var kvp in data)
            {
                var dlc = kvp.Value;
                dlc.code = kvp.Key;
                if ((dlc.in_season_pass && list_installed_dlc.Contains(DLC.SeasonPass)) || list_installed_dlc.Contains(dlc.code))
                {
                    // Only a false-to-true change counts, so an already installed code does not
                    // report a change again.
                    if (!dlc.installed_locally) {
                        changed = true;
                    }
                    dlc.installed_locally = true;
                }
            }
            // got_dlc_list latches on the first call, so dirty is raised then even if nothing is
            // installed; later calls raise it only on a change.
            if (changed || !got_dlc_list) {
                got_dlc_list = true;
                DlcData.dlcdata_dirty = true;
            }
            return changed;
        }

        public bool visible
        {
            get
            {
                // Debug mode shows hidden entries too; since no entry in data is hidden, every
                // catalog entry is visible either way.
                return !hidden || ApplicationSettings.DebugMode;
            }
        }
        public static bool got_dlc_list;
        public static bool error_with_dlc_list;
        public static bool dlcdata_dirty;
        public bool installed_locally;

        internal string online_name;
        internal string online_description;
        internal long online_price_original_long;
        internal string online_price_localized_str;
        public static bool SIEE
        {
            get;
            private set;
        }
        public bool beta;
    }

    /// <summary>
    /// Carries the DLC codes found missing. The constructor passes no message to System.Exception
    /// and keeps the caller's list instance rather than a copy, so later changes to that list show
    /// here.
    /// </summary>
    public class InvalidDlcConfigurationException : System.Exception
    {
        public System.Collections.Generic.List<PELRILOR.Base.DLC> missing_dlc_list;

        public InvalidDlcConfigurationException(System.Collections.Generic.List<PELRILOR.Base.DLC> missing_dlc_list)
        { 
            this.missing_dlc_list = missing_dlc_list;
        }
    }
}
