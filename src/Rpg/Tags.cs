namespace PELRILOR.Rpg {
    /// <summary>
    /// Item and event tag ids. The static fields are looked up by key in refresh(); the constants
    /// are fixed ids that are not looked up.
    /// </summary>
    public static class Tags
    {
        public static int upgrade_tag;
        public static int gadget_tag;
        public static int underwear_tag;
        public static int backpack_tag;
        public const int ingot_tag = 0;
        public const int threads_tag = 52;
        public static int bomb_tag;
        public static int throw_tag;
        public static int scroll_tag;
        public static int potion_tag;

        public static int placeable_event_tag;
        public static int placeable_tile_tag;

        public static int item_tag_seed;
        public static int miscellanea_tag;
        public static int frozen_tag;

        public static int blueprint_tag;

        public const int persist_between_resets = 115;
        public const int chest_inventory_ev_tag = 16;
        public const int boat_tag = 114;
        public const int unsellable_key_item = 70;

        public const int underwater_forbidden_tag = 59;

        public const int loot_tag_id_float = 34;
        public const int loot_tag_id_heavy = 35;

        /// <summary>
        /// Must run after DataBase.system.terms is loaded and again whenever it_tags or
        /// event_tiles_tags change, because the ids are list positions. A key that is not found
        /// leaves the field at -1.
        /// </summary>
        public static void refresh()
        {
            upgrade_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Upgrade");
            gadget_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Gadget");
            underwear_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Underwear");
            backpack_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Backpack");
            blueprint_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Blueprint");
            bomb_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Bomb");
            throw_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Throw");
            scroll_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Scroll");
            potion_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Potion");

            placeable_event_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#PlaceableEvent");
            placeable_tile_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#PlaceableTile");

            item_tag_seed = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Seed");
            miscellanea_tag = DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Miscellanea");
            // frozen_tag is an index into event_tiles_tags, not it_tags, so it must not be
            // compared with item tags.
            frozen_tag = DataBase.system.terms.event_tiles_tags.FindIndex(x => x.name.key == "#FROZEN");
        }

        #region archived

        public const int item_tag_phone = 44;
        public const int item_tag_recipe = 20;
        public const int item_tag_gadget = 81;
        public const int item_tag_seasonal = 90;
        public const int item_tag_playstation = 128;
        public const int item_tag_xbox = 129;

        public const int dlc1_surv = 91;
        public const int flc1_unbre = 92;
        public const int dlc2_quest = 93;
        public const int flc2_iron = 115;
        public const int flc3_rand = 117;
        public const int flc4_clas = 122;
        public const int dlc3_dams = 123;

        public const int debug_only = 110;

        public const int evtag_stampante3d = 110;
        public const int evtag_pressa = 111;

        

        public const int evtag_dressingtable = 105;
        /// <summary>
        /// Unlike its neighbours this one is static rather than const, so it can be reassigned at
        /// run time.
        /// </summary>
        public static int evtag_enemy = 58;
        public const int evtag_reset_when_outside_island = 119;

        #endregion
    }
}
