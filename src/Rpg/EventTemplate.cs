/*
 * Holds the data model for reusable event templates. Each template has a base array of pages,
 * optional variants that override some page fields, tags and a condition switch, and all of it
 * round-trips through a hand-written binary format. After reading, implement_variant_pages builds
 * each variant's computed pages by merging its defined_pages over the base pages through
 * create_variated_page; update_variated_page redoes that merge for one slot after an edit. Fields
 * added later are read or written only at or above a version threshold, so read and write orders
 * must stay identical. EventTemplateVariant and ColoredList build on SimpleListItem, which carries
 * a list id, name and color.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Variant ids seen from outside are 1-based, and 0 means the base pages, so variant id n lives
    /// at variants[n - 1].
    /// </summary>
    [Serializable]
    public class EventTemplate : IBinarizable, IListItem
    {
        public static int reading_version_id;
        public string name = "";
        public int id;
        /// <summary>
        /// Each value indexes DataBase.system.terms.event_tiles_tags, as controllo_stringa shows.
        /// The field may be null after reading; set_tag copes with null, but get_tag and get_tags
        /// need a non-null array.
        /// </summary>
        public int[] tags;
        /// <summary>
        /// binary_read replaces a null read with an empty array, so loops over pages here need no
        /// null check.
        /// </summary>
        public Page[] pages = new Page[0];
        public Customization[] customizations;
        /// <summary>
        /// binary_read sets each variant's list_id to its index + 1, matching the 1-based variant
        /// ids used by variantPages, GetVariant and variant_valid.
        /// </summary>
        public EventTemplateVariant[] variants;
        public int condition_switch = 0;
        public bool is_ai_collider = false;

        public EventTemplate() { }

        /// <summary>
        /// Builds a template with exactly one page that shows the given graphic.
        /// </summary>
        public EventTemplate(int id, Page.Graphic graphic)
        {
            this.id = id;
            pages = new Page[] { new Page(graphic) };
        }

        public EventTemplate(BinaryReader br) { binary_read(br); }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Id 0, and any id past the variant count, returns the base pages. For example, with 2
        /// variants, id 2 returns variants[1].pages and id 3 falls back to pages.
        /// </summary>
        public Page[] variantPages(int variant_id)
        {
            if (variant_id == 0)
                return pages;
            if (variants != null && variant_id <= variants.Length)
                return variants[variant_id - 1].pages;
            return pages;
        }

        /// <summary>
        /// Uses the base pages when there are no variants or the id exceeds the count, otherwise
        /// delegates to variantPages. page_id must be in range for the chosen array; after
        /// implement_variant_pages, variant arrays have the same length as pages.
        /// </summary>
        public Page getPage(int variant_id, int page_id = 0)
        {
            if (variants == null || variants.Length < variant_id) 
                return pages[page_id];
            return variantPages(variant_id)[page_id];
        }

        /// <summary>
        /// Read order: id, name, tags, pages, list_color, customizations, then variants from
        /// version 99 and condition_switch from version 184. It must match binary_write exactly.
        /// The gate here is DataBase.system.version_id, while Page.binary_read gates on
        /// SystemRpg.reading_version_id.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            name = br.ReadString();
            tags = br.ReadArrayOf<int>(true);
            pages = br.ReadArrayOfBin<Page>();
            if (pages == null)
                pages = new Page[0];
            // list_color is an auto-property, yet it is stored between pages and customizations.
            list_color = br.ReadInt32();
            customizations = br.ReadArrayOfBin<Customization>();
            // For older data this early return leaves variants null and condition_switch at 0.
            if (DataBase.system.version_id < 99)
                return;
            variants = br.ReadArrayOfBin<EventTemplateVariant>();
            // Must follow the page read, because each variant's computed pages are sized from and
            // filled with the base pages.
            implement_variant_pages();
            if (variants != null)
                for (int i = 0; i < variants.Length; i++)
                {
                    // For example, the first variant gets list_id 1, which is the id
                    // variantPages(1) resolves to variants[0].
                    variants[i].list_id = i + 1;
                }
            if (DataBase.system.version_id < 184)
                return;
            condition_switch = br.ReadInt32();
        }
        /// <summary>
        /// Rebuilds every variant's computed pages array. For example, with 3 base pages and
        /// defined_pages [null, P], defined_pages is padded to [null, P, null] and pages becomes
        /// [pages[0], merge(pages[1], P), pages[2]]. Slots without an override share the same Page
        /// object as the base.
        /// </summary>
        public void implement_variant_pages()
        {
            if (variants != null)
                foreach (var variant in variants)
                {
                    // The pages array is recreated when it is null or its length differs from the
                    // base page count.
                    if (variant.pages == null || variant.pages.Length != pages.Length)
                        variant.pages = new Page[pages.Length];
                    //default to pages if no deviation is declared
                    if (variant.defined_pages == null)
                        variant.defined_pages = new Page[pages.Length];
                    // Array.Resize keeps existing entries and either pads with nulls or drops
                    // trailing overrides.
                    if (variant.defined_pages.Length != pages.Length)
                        Array.Resize(ref variant.defined_pages, pages.Length);
                    for (int i = 0; i < variant.defined_pages.Length; i++)
                    {
                        var base_page = variant.defined_pages[i];
                        if (base_page == null)
                        {
                            variant.pages[i] = pages[i];
                        }

                        //combining the page properties of the variants
                        else
                        {
                            var def = pages[i];
                            var set = base_page;
                            variant.pages[i] = create_variated_page(def, set);
                        }
                    }
                }
        }
        /// <summary>
        /// variant_index is 1-based and page_index is 0-based. Both of the variant's arrays must
        /// already cover page_index, as implement_variant_pages guarantees for indexes below
        /// pages.Length.
        /// </summary>
        public void update_variated_page(int page_index, int variant_index)
        {
            var variant = variants[variant_index - 1];

            if (variant.defined_pages[page_index] == null)
            {
                variant.pages[page_index] = pages[page_index];
            }
            else
            {
                var def = pages[page_index];
                var set = variant.defined_pages[page_index];
                variant.pages[page_index] = create_variated_page(def, set);
            }
        }
        /// <summary>
        /// Builds a fresh page. Graphic and collision geometry move as one group: if the variant's
        /// graphic is non-null, all of them come from the variant, otherwise all come from the
        /// base. conditions, move_route and list are each inherited only when null in the variant.
        /// Every other field is always taken from the base page.
        /// </summary>
        Page create_variated_page(Page default_page, Page page_variant)
        {
            var new_page = new Page();
            // Null means "not overridden": define_page sets exactly these four reference fields to
            // null.
            new_page.conditions = page_variant.conditions ?? default_page.conditions;
            if (page_variant.graphic == null)
            {
                new_page.graphic = default_page.graphic;
                new_page.collision_ox = default_page.collision_ox;
                new_page.collision_oy = default_page.collision_oy;
                new_page.collision_width = default_page.collision_width;
                new_page.collision_height = default_page.collision_height;
                // Arrays are assigned by reference, so the merged page and its source share the
                // same directional_collision_boxes instance.
                new_page.directional_collision_boxes = default_page.directional_collision_boxes;
                new_page.vertical_start_percent = default_page.vertical_start_percent;
            }
            else
            {
                new_page.graphic = page_variant.graphic;
                new_page.collision_ox = page_variant.collision_ox;
                new_page.collision_oy = page_variant.collision_oy;
                new_page.collision_width = page_variant.collision_width;
                new_page.collision_height = page_variant.collision_height;
                new_page.directional_collision_boxes = page_variant.directional_collision_boxes;
                new_page.vertical_start_percent = page_variant.vertical_start_percent;
            }
            new_page.move_route = page_variant.move_route ?? default_page.move_route;
            new_page.list = page_variant.list ?? default_page.list;
            //seems to belong the page and not to the graphics
            new_page.move_type = default_page.move_type;
            new_page.move_speed = default_page.move_speed;
            new_page.move_frequency = default_page.move_frequency;
            new_page.walk_anime = default_page.walk_anime;
            new_page.step_anime = default_page.step_anime;
            new_page.direction_fix = default_page.direction_fix;
            new_page.through = default_page.through;
            new_page.priority_type = default_page.priority_type;
            new_page.trigger = default_page.trigger;

            new_page.creature = default_page.creature;
            new_page.color = default_page.color;
            new_page.cevent_enter_page = default_page.cevent_enter_page;
            new_page.cevent_leave_page = default_page.cevent_leave_page;
            new_page.creature_impronte_id = default_page.creature_impronte_id;

            new_page.light_size = default_page.light_size;
            new_page.light_offset_x = default_page.light_offset_x;
            new_page.light_offset_y = default_page.light_offset_y;
            new_page.light_decay_type = default_page.light_decay_type;
            new_page.light_duration = default_page.light_duration;
            new_page.light_color = default_page.light_color;

            // new_page.graphic is the same Graphic object as either the base or the variant
            // graphic, so these writes go into that shared object. When the variant graphic is
            // used, its flexibility_rate and translucent take the base page's values.
            new_page.graphic.flexibility_rate = default_page.graphic.flexibility_rate;
            new_page.graphic.translucent = default_page.graphic.translucent;
            new_page.verticality = default_page.verticality;
            return new_page;
        }

        /// <summary>
        /// Mirrors binary_read field for field, with the same version gates at 99 and 184.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(name);
            bw.Write<int>(tags);
            bw.Write<Page>(pages);
            bw.Write(list_color);
            // An empty customizations array is written as null, and the in-memory field is also
            // changed to null.
            if (customizations != null && customizations.Length == 0)
                customizations = null;
            bw.Write<Customization>(customizations);
            if (DataBase.system.version_id < 99)
                return;
            bw.Write<EventTemplateVariant>(variants);
            if (DataBase.system.version_id < 184)
                return;
            bw.Write(condition_switch);
        }

        /// <summary>
        /// True when '!' appears among the first three characters. Names of length 2 or less return
        /// false, so "!a" is false, "ab!x" is true and "abc!d" is false.
        /// </summary>
        public static bool IsObjectCharacter(string character_name)
        {
            if (character_name.Length <= 2) return false;
            return character_name[0] == '!' || character_name[1] == '!' || character_name[2] == '!';
        }
        /// <summary>
        /// True if any base page has an ITEM condition whose parameters[1] equals the item id, or
        /// if its command list references the item through EventCommand.references. Variant pages
        /// are not searched.
        /// </summary>
        public bool references(BaseItem current_item)
        {
            foreach (var page in pages)
            {
                if (page.conditions != null)
                {
                    // For ITEM conditions, parameters[1] is compared with the item id.
                    if (page.conditions.Any(x => x.code == Page.ConditionCode.ITEM && x.parameters[1] == current_item.id))
                        return true;
                }
                if (EventCommand.references(page.list, current_item))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Same search for crafted items: a condition matches only when the crafted entry's type is
        /// ItemType.item.
        /// </summary>
        public bool references(CraftedProperties current_item)
        {
            foreach (var page in pages)
            {
                if (page.conditions != null)
                {
                    // Crafted items are stored in ITEM conditions with 10000 added. For example,
                    // parameters[1] = 10005 matches the crafted item whose list_id is 5.
                    if (page.conditions.Any(x => x.code == Page.ConditionCode.ITEM && current_item.type == ItemType.item && current_item.list_id == x.parameters[1] - 10000))
                        return true;
                }
                if (EventCommand.references(page.list, current_item))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A pattern ending in ".png" has every ".png" removed and is then searched
        /// case-insensitively in the character names of base and variant pages. Any other pattern
        /// is matched against the lower-cased list name, so only lower-case patterns match there,
        /// and case-insensitively against tag name keys.
        /// </summary>
        static bool controllo_stringa(EventTemplate ev, string pattern)
        {
            if (pattern.EndsWith(".png"))
            {
                pattern = pattern.Replace(".png", "");
                // For example, "Hero.png" becomes "Hero" and matches a page whose character_name
                // is "hero_walk".
                if (ev.pages.Any(x => x.graphic.character_name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    ev.variants != null && ev.variants.Any(x => x.pages.Any(y => y.graphic.character_name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)))
                    return true;
            }
            else
            {
                if (ev.list_name.ToLowerInvariant().Contains(pattern))
                    return true;
                if (ev.tags != null)
                {
                    if (ev.tags.Select(t => DataBase.system.terms.event_tiles_tags[t]).Any(s => s.name.key.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Makes sure the variant has an override page at this slot and returns it. A newly created
        /// override copies the base page's collision geometry, and each directional box is cloned
        /// so that edits to the override leave the base untouched. current_variant_id must be a
        /// valid id of 1 or more, because GetVariant returns null otherwise and the result is
        /// dereferenced.
        /// </summary>
        public Page variantPrepareToDefineGraphics(int current_variant_id, int current_page_index)
        {
            Page page = null;
            var variant = GetVariant(current_variant_id);
            // ElementAtOrDefault yields null both for a null slot and for an index past the
            // array's end.
            if (variant.defined_pages.ElementAtOrDefault(current_page_index) == null)
            {
                variant.define_page(current_page_index);
                var base_page = pages[current_page_index];
                page = variant.defined_pages[current_page_index];
                page.collision_ox = base_page.collision_ox;
                page.collision_oy = base_page.collision_oy;
                page.collision_width = base_page.collision_width;
                page.collision_height = base_page.collision_height;
                page.vertical_start_percent = base_page.vertical_start_percent;
                if (base_page.directional_collision_boxes != null)
                {
                    // Always four slots, one per direction, the same count Page.binary_read and
                    // binary_write loop over.
                    page.directional_collision_boxes = new int[4][];
                    for (int i = 0; i < 4; i++)
                    {
                        if (base_page.directional_collision_boxes[i] != null)
                            page.directional_collision_boxes[i] = (int[])base_page.directional_collision_boxes[i].Clone();
                    }
                }
            }
            return variant.defined_pages[current_page_index];
        }
        public bool placeable { get { return get_tag(DataBase.system.event_tag_placeable); } }
        /// <summary>
        /// Uses the tags array directly, so tags must be non-null here.
        /// </summary>
        public bool get_tag(int tag)
        {
            return tags.Contains(tag);
        }
        /// <summary>
        /// True if any one of the given tags is present; with no arguments the result is false.
        /// </summary>
        public bool get_tags(params int[] tag)
        {
            foreach (var item in tag)
            {
                if (tags.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Adds or removes one tag and does nothing when the state already matches.
        /// DataBase.update_placeable_item is notified only when the placeable tag actually changes.
        /// </summary>
        public void set_tag(int tag, bool value)
        {
            if (tags != null && tags.Contains(tag))
            {
                if (!value)
                {
                    // Removes every occurrence of the tag, so duplicates are removed together.
                    tags = tags.Where(x => x != tag).ToArray();
                    if (tag == DataBase.system.event_tag_placeable)
                    {
                        DataBase.update_placeable_item(this);
                    }
                }
            }
            else
            {
                if (value)
                {
                    // With null tags, the ?. skips Concat and leaves null, so the next step
                    // creates the one-element array. For example, null plus tag 5 gives [5], and
                    // [1, 2] plus 5 gives [1, 2, 5].
                    tags = tags?.Concat(new[] { tag }).ToArray();
                    tags = tags ?? new[] { tag };
                    if (tag == DataBase.system.event_tag_placeable)
                    {
                        DataBase.update_placeable_item(this);
                    }
                }
            }
        }

        /// <summary>
        /// Stored by binary_read and binary_write.
        /// </summary>
        public int list_color
        {
            get; set;
        }

        /// <summary>
        /// Alias for id, so changing list_id also changes the template id that is serialized.
        /// </summary>
        public int list_id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Alias for name.
        /// </summary>
        public string list_name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Not written by binary_write.
        /// </summary>
        public bool touched
        {
            get; set;
        }
        /// <summary>
        /// Id 0 (the base pages) is always valid, and id n &gt; 0 is valid when n ≤ the variant
        /// count. With 2 variants, 2 is valid and both 3 and -1 are not.
        /// </summary>
        public bool variant_valid(int variant_id)
        {
            if (variant_id < 0)
                return false;
            if (variant_id > 0)
                if (variants == null || variants.Length < variant_id)
                    return false;
            return true;
        }
        /// <summary>
        /// Returns null for id 0, for null variants, and for ids past the end; ids 1 to Length map
        /// to variants[id - 1].
        /// </summary>
        public EventTemplateVariant GetVariant(int variant_id)
        {
            if (variants == null || variant_id == 0)
                return null;
            if (variant_id - 1 >= variants.Length)
                return null;
            return variants[variant_id - 1];
        }
        /// <summary>
        /// Not written by binary_write.
        /// </summary>
        public string checksum
        {
            get; set;
        }

        /// <summary>
        /// One page of an event: activation conditions, graphic, movement, command list, collision
        /// box, creature data and light settings.
        /// </summary>
        [Serializable]
        public class Page : IBinarizable
        {
            /// <summary>
            /// In a variant's override page, null means the base page's conditions are inherited.
            /// </summary>
            public SubCondition[] conditions;
            public Graphic graphic = new Graphic();
            public int move_type;
            public int move_speed = 3;
            public int move_frequency = 3;
            public MoveRoute move_route = new MoveRoute() { repeat = true, skippable = true };
            public bool walk_anime = true;
            public bool step_anime;
            public bool direction_fix;
            public bool through;
            public PriorityType priority_type;
            public EventTrigger trigger;
            public RList<EventCommand> list = new RList<EventCommand>();
            public int collision_ox;
            /// <summary>
            /// The default collision box is offset (0, -8) with size 24 × 18; GraphicProperties
            /// uses the same defaults.
            /// </summary>
            public int collision_oy = -8;
            public int collision_width = 24;
            public int collision_height = 18;
            public bool creature;
            public int color;
            public int cevent_enter_page;
            public int cevent_leave_page;
            public int creature_impronte_id = 1;
            public int light_size;
            public int light_offset_x;
            public int light_offset_y;
            public DecayType light_decay_type;
            public int light_duration;
            public Base.Color light_color = new Base.Color(Vector4.One);
            public int verticality = 0;
            /// <summary>
            /// Matches the version-152 gate for this field in binary_read and binary_write.
            /// </summary>
            [BinarizedFrom(152)]
            public int vertical_start_percent = 0;
            /// <summary>
            /// Four per-direction arrays whose entries may be null; binary_read guarantees the
            /// outer array exists.
            /// </summary>
            public int[][] directional_collision_boxes;
            /// <summary>
            /// Built lazily by get_pixel_collision and never written by binary_write.
            /// </summary>
            public float[][] cached_pixel_collision;

            public Page() { }
            public Page(Graphic graphics)
            {
                this.graphic = graphics;
            }
            public Page(BinaryReader br) { binary_read(br); }
            /// <summary>
            /// Version gates here read SystemRpg.reading_version_id, while binary_write gates on
            /// DataBase.system.version_id.
            /// </summary>
            public void binary_read(BinaryReader br)
            {
                conditions = br.ReadArrayOfBin<SubCondition>();
                graphic = br.Read<Graphic>();
                move_type = br.ReadInt32();
                move_speed = br.ReadInt32();
                move_frequency = br.ReadInt32();
                move_route = br.Read<MoveRoute>();
                walk_anime = br.ReadBoolean();
                step_anime = br.ReadBoolean();
                direction_fix = br.ReadBoolean();
                through = br.ReadBoolean();
                priority_type = (PriorityType)br.ReadInt32();
                trigger = (EventTrigger)br.ReadInt32();
                list = br.ReadRListB<EventCommand>();
                // A list of exactly two commands, both with code 0, is reduced to a single
                // command.
                if (list != null && list.Count == 2 && list[0].code == 0 && list[1].code == 0)
                {
                    list.RemoveAt(0);
                }
                collision_ox = br.ReadInt32();
                collision_oy = br.ReadInt32();
                collision_width = br.ReadInt32();
                collision_height = br.ReadInt32();
                creature = br.ReadBoolean();
                color = br.ReadInt32();
                cevent_enter_page = br.ReadInt32();
                cevent_leave_page = br.ReadInt32();
                creature_impronte_id = br.ReadInt32();
                light_size = br.ReadInt32();
                light_offset_x = br.ReadInt32();
                light_offset_y = br.ReadInt32();
                light_decay_type = (DecayType)br.ReadInt32();
                light_duration = br.ReadInt32();
                verticality = br.ReadInt32();
                // Creates the four-slot array even for older data, so callers can index directions
                // 0 to 3.
                if (directional_collision_boxes == null)
                    directional_collision_boxes = new int[4][];

                // Data older than 106 stops here, and the directional boxes, light_color and
                // vertical_start_percent keep their defaults.
                if (SystemRpg.reading_version_id < 106)
                    return;
                for (int i = 0; i < 4; i++)
                    directional_collision_boxes[i] = br.ReadArrayOf<int>(true);
                if (SystemRpg.reading_version_id < 120)
                    return;
                light_color = br.Read<Base.Color>();
                if (SystemRpg.reading_version_id < 152)
                    return;
                vertical_start_percent = br.ReadInt32();
            }

            public void binary_write(BinaryWriter bw)
            {
                bw.Write(conditions);
                bw.Write(graphic);
                bw.Write(move_type);
                bw.Write(move_speed);
                bw.Write(move_frequency);
                bw.Write(move_route);
                bw.Write(walk_anime);
                bw.Write(step_anime);
                bw.Write(direction_fix);
                bw.Write(through);
                bw.Write((int)priority_type);
                bw.Write((int)trigger);
                bw.Write<RList<EventCommand>>(list);
                bw.Write(collision_ox);
                bw.Write(collision_oy);
                bw.Write(collision_width);
                bw.Write(collision_height);
                bw.Write(creature);
                bw.Write(color);
                bw.Write(cevent_enter_page);
                bw.Write(cevent_leave_page);
                bw.Write(creature_impronte_id);
                bw.Write(light_size);
                bw.Write(light_offset_x);
                bw.Write(light_offset_y);
                bw.Write((int)light_decay_type);
                bw.Write(light_duration);
                bw.Write(verticality);
                // The same four-slot guarantee is applied before writing.
                if (directional_collision_boxes == null)
                    directional_collision_boxes = new int[4][];
                // These gates must stay at the same thresholds as binary_read (106, 120, 152), or
                // reads will fall out of step.
                if (DataBase.system.version_id < 106)
                    return;
                for (int i = 0; i < 4; i++)
                    bw.Write<int>(directional_collision_boxes[i]);
                if (DataBase.system.version_id < 120)
                    return;
                bw.Write<Base.Color>(light_color);
                if (DataBase.system.version_id < 152)
                    return;
                bw.Write(vertical_start_percent);
            }
            /// <summary>
            /// Takes a snapshot of the graphics-related fields. graphic and
            /// directional_collision_boxes are shared by reference, not copied.
            /// </summary>
            public object make_graphic_properties()
            {
                return new GraphicProperties(graphic, collision_ox, collision_oy, collision_width, collision_height, verticality, vertical_start_percent, directional_collision_boxes);
            }
            /// <summary>
            /// Inverse of make_graphic_properties; reference fields are assigned, not copied.
            /// </summary>
            public void use_graphic_properties(GraphicProperties gp)
            {
                graphic = gp.graphic;
                collision_ox = gp.collision_ox;
                collision_oy = gp.collision_oy;
                collision_width = gp.collision_width;
                collision_height = gp.collision_height;
                directional_collision_boxes = gp.directional_collision_boxes;
                verticality = gp.verticality;
                vertical_start_percent = gp.vertical_start_percent;
            }
            /// <summary>
            /// Fills array_ref with x offset, y offset, width and height, scaled by 4/32 = 0.125
            /// and cached per direction. Direction maps as dir / 2 - 1 clamped at 0, so 2→0, 4→1,
            /// 6→2, 8→3. Every entry is computed from the main collision fields;
            /// directional_collision_boxes only decides whether there are four cache slots or one.
            /// </summary>
            public void get_pixel_collision(int dir, float[] array_ref)
            {
                //NOTE: At the moment is implemented that must exist 4 collision
                //arrays, if there is any collision array different from null.
                bool value = directional_collision_boxes != null && directional_collision_boxes.Any(x => x != null);
                // The cache size is fixed on the first call, so it is one slot when no directional
                // box is present at that time.
                if (cached_pixel_collision == null) cached_pixel_collision = new float[(value) ? 4 : 1][];
                dir = Math.Max(dir / 2 - 1, 0);
                if (value == false) dir = 0;
                if (cached_pixel_collision[dir] == null)
                {
                    var size = 4;
                    var is_character = IsObjectCharacter(this.graphic.character_name);
                    // For example, with the default box (0, -8, 24, 18) and a name that is not an
                    // object character, the result is x 0, y (-8 - 4 - 4) × 0.125 = -2, width (24
                    // - 8) × 0.125 = 2 and height (18 - 2) × 0.125 = 2. An object character gets y
                    // = -1.5.
                    var character_height_adjust = is_character ? 0 : 4;
                    float scaler = (float)size / 32f;
                    cached_pixel_collision[dir] = new float[]{
                            this.collision_ox * scaler,
                            (this.collision_oy - 4 - character_height_adjust) * scaler,
                            (this.collision_width - 8) * scaler,
                            (this.collision_height - 2) * scaler //registered position is Down
                        };
                }

                var pixel_collision = cached_pixel_collision[dir];
                // Copies into the caller's array, which needs at least 4 elements.
                array_ref[0] = pixel_collision[0];
                array_ref[1] = pixel_collision[1];
                array_ref[2] = pixel_collision[2];
                array_ref[3] = pixel_collision[3];
            }
            /// <summary>
            /// A condition code plus integer parameters whose meaning depends on the code.
            /// </summary>
            [Serializable]
            public class SubCondition : IBinarizable
            {
                public ConditionCode code;
                public int[] parameters;
                public SubCondition()
                {
                }
                public SubCondition(ConditionCode code, params int[] parameters)
                {
                    this.code = code;
                    this.parameters = parameters;
                }

                public void binary_read(BinaryReader br)
                {
                    code = (ConditionCode)br.ReadInt32();
                    parameters = br.ReadArrayOf<int>(true);
                }
                public void binary_write(BinaryWriter bw)
                {
                    bw.Write((int)code);
                    bw.Write(parameters);
                }
                /// <summary>
                /// Builds a human-readable description. Any exception, such as a missing parameter
                /// or an out-of-range lookup, is caught and turned into "Invalid Condition"
                /// followed by the code.
                /// </summary>
                public override string ToString()
                {
                    try
                    {
                        switch (code)
                        {
                            case ConditionCode.SWITCH:
                                return $"Switch {DataBase.system.make_sw_name(parameters[0], parameters[1], true)} is ON";
                            case ConditionCode.VARIABLE:
                                // With fewer than 4 parameters the comparison reads as "greater or
                                // equal"; otherwise parameters[3] selects the operator text.
                                if (parameters.Length < 4)
                                    return string.Format("{0} greater or equal than {1}",
                                    DataBase.system.make_var_name(parameters[0], parameters[1], true),
                                    parameters[2]
                                );
                                else
                                    return string.Format(
                                    "{0} {1} {2}",
                                    DataBase.system.make_var_name(parameters[0], parameters[1], true),
                                    EventCommand.branch_variable_compare_options[parameters[3]],
                                    parameters[2]
                                );
                            case ConditionCode.ITEM:
                                // For ITEM, parameters[1] indexes DataBase.items and
                                // parameters[0] indexes DataBase.filters.
                                return string.Format("Item {0} in {1}'s inventory", DataBase.items[parameters[1]].name, DataBase.filters[parameters[0]].name);
                            case ConditionCode.ACTOR:
                                return string.Format("Actor {0} in Party", DataBase.actors[parameters[0]].name);
                            case ConditionCode.PROXIMITY:
                                return string.Format("{0} closer than {1} tiles", DataBase.filters[parameters[0]].name, parameters[1]);
                            case ConditionCode.VEHICLE:
                                // The cast prints the VehicleType name, or the bare number if that
                                // value has no name.
                                return string.Format("Player is in {0}", (VehicleType)parameters[0]);
                            case ConditionCode.BATTLE_PROXIMITY:
                                return string.Format("Battle closer than {0} tiles", parameters[0]);
                            case ConditionCode.WATERLEVEL:
                                return string.Format("Water {0} {1} {2} sublevels",
                                    (WaterCondition)parameters[0],
                                    EventCommand.branch_variable_compare_options[parameters[1]],
                                    parameters[2]
                                );
                            case ConditionCode.LIGHT_INTENSITY:
                                return string.Format("Light {0} R:{1} G:{2} B:{3}",
                                    EventCommand.branch_variable_compare_options[parameters[0]],
                                    parameters[1],
                                    parameters[2],
                                    parameters[3]
                                );
                            // Codes without dedicated text print their enum name.
                            default:
                                return code.ToString();
                        }
                    }
                    catch
                    {
                        return $"Invalid Condition {code}";
                    }
                }
                public enum WaterCondition { Above, Below }
            }

            /// <summary>
            /// Carries the graphics-related subset of a Page between make_graphic_properties and
            /// use_graphic_properties.
            /// </summary>
            [Serializable]
            public class GraphicProperties
            {
                public Graphic graphic;
                public int collision_ox;
                public int collision_oy = -8;
                public int collision_width = 24;
                public int collision_height = 18;
                public int verticality;
                public int vertical_start_percent;
                public int[][] directional_collision_boxes;

                public GraphicProperties() { }
                public GraphicProperties(Graphic graphic, int collision_ox, int collision_oy, int collision_width, int collision_height, int verticality, int vertical_start_percent, int[][] directional_collision_boxes)
                {
                    this.graphic = graphic;
                    this.collision_ox = collision_ox;
                    this.collision_oy = collision_oy;
                    this.collision_width = collision_width;
                    this.collision_height = collision_height;
                    this.verticality = verticality;
                    this.vertical_start_percent = vertical_start_percent;
                    this.directional_collision_boxes = directional_collision_boxes;
                }
            }
            [Serializable]
            public class Graphic : IBinarizable
            {
                /// <summary>
                /// Internal flag that is not serialized.
                /// </summary>
                internal bool touched;

                public string character_name = "";
                public int character_index;
                public int direction = 2;
                public int pattern;
                public int flexibility_rate;
                public SubGraphic[] subGraphics;
                public bool translucent;

                public Graphic(BinaryReader br)
                {
                    binary_read(br);
                }

                /// <summary>
                /// A leading int is read first and then the fields; subGraphics is gated at version
                /// 107 and translucent at version 125, using DataBase.system.version_id.
                /// </summary>
                public void binary_read(BinaryReader br)
                {
                    var version_id = br.ReadInt32();
                    character_name = br.ReadString();
                    character_index = br.ReadInt32();
                    direction = br.ReadInt32();
                    pattern = br.ReadInt32();
                    flexibility_rate = br.ReadInt32();
                    if (DataBase.system.version_id < 107)
                        return;
                    subGraphics = br.ReadArrayOfBin<SubGraphic>();
                    if (DataBase.system.version_id < 125)
                        return;
                    translucent = br.ReadBoolean();
                }

                public Graphic() { }

                public void binary_write(BinaryWriter bw)
                {
                    // Fills with 0 the leading int that binary_read consumes into version_id.
                    bw.Write(0);
                    bw.Write(character_name);
                    bw.Write(character_index);
                    bw.Write(direction);
                    bw.Write(pattern);
                    bw.Write(flexibility_rate);
                    if (DataBase.system.version_id < 107)
                        return;
                    bw.Write<SubGraphic>(subGraphics);
                    if (DataBase.system.version_id < 125)
                        return;
                    bw.Write(translucent);
                }
            }
            /// <summary>
            /// Stored as an int, so values are 0, 1 and 2 in declaration order.
            /// </summary>
            [Serializable]
            public enum PriorityType { BelowCharacters, SameAsCharacters, AboveCharacters }
            /// <summary>
            /// Only the first five values are explicit; the rest follow as WATERLEVEL 6,
            /// BATTLE_PROXIMITY 7, VEHICLE 8 and LIGHT_INTENSITY 9. Codes are stored as ints, so
            /// inserting or reordering members changes how saved data is read.
            /// </summary>
            [Serializable]
            public enum ConditionCode
            {
                SWITCH = 1,
                VARIABLE = 2,
                ITEM = 3,
                ACTOR = 4,
                PROXIMITY = 5,
                WATERLEVEL,
                BATTLE_PROXIMITY,
                VEHICLE,
                LIGHT_INTENSITY
            }
            /// <summary>
            /// Stored as an int, in declaration order.
            /// </summary>
            public enum DecayType { Linear, Cosine, Bubble }
        }
    }
    /// <summary>
    /// defined_pages holds per-slot overrides, where a null slot means the base page is inherited.
    /// pages holds the merged result that EventTemplate computes, and it is neither serialized nor
    /// written by binary_write.
    /// </summary>
    [Serializable]
    public class EventTemplateVariant : SimpleListItem, IBinarizable
    {
        public string name;
        public EventTemplate.Page[] defined_pages;
        [NonSerialized]
        public EventTemplate.Page[] pages;
        public Customization[] customizations;
        public EventTemplateVariant() { }
        public EventTemplateVariant(string name)
        {
            this.name = name;
            // Keeps the list name in step with the variant name at construction.
            this.list_name = name;
        }

        /// <summary>
        /// Writes name, then defined_pages, then customizations from version 100, then the
        /// SimpleListItem fields from version 176.
        /// </summary>
        public override void binary_write(BinaryWriter bw)
        {
            bw.Write(name ?? "");
            bw.Write(defined_pages);
            if (DataBase.system.version_id < 100)
                return;
            if (customizations != null && customizations.Length == 0)
                customizations = null;
            bw.Write<Customization>(customizations);
            if (DataBase.system.version_id < 176)
            {
                // Below 176 the list fields are not written, so list_name is kept equal to name
                // instead.
                list_name = name;
                return;
            }
            base.binary_write(bw);
        }
        /// <summary>
        /// Mirrors binary_write with the same thresholds.
        /// </summary>
        public override void binary_read(BinaryReader br)
        {
            name = br.ReadString();
            defined_pages = br.ReadArrayOfBin<EventTemplate.Page>();
            if (DataBase.system.version_id < 100)
                return;
            customizations = br.ReadArrayOfBin<Customization>();
            if (DataBase.system.version_id < 176)
            {
                // Older data carries no list fields, so list_name takes the variant name; list_id
                // is set afterwards by EventTemplate.binary_read.
                list_name = name;
                return;
            }
            base.binary_read(br);
        }

        public override string ToString()
        {
            return name;
        }
        /// <summary>
        /// Creates an override page for one slot. The array is created with length index + 1 only
        /// when it is null. graphic, list, move_route and conditions are nulled so that
        /// create_variated_page inherits them from the base page.
        /// </summary>
        public void define_page(int current_page_index)
        {
            if (defined_pages == null)
                defined_pages = new EventTemplate.Page[current_page_index + 1];
            //defining a new page is just to declare it inside defined_pages array
            //and all nulls
            var page = new EventTemplate.Page();
            page.graphic = null;
            page.list = null;
            page.move_route = null;
            page.conditions = null;
            defined_pages[current_page_index] = page;
        }
    }

    /// <summary>
    /// A plain list entry whose id, name and color are stored in fields. touched always reads false
    /// and checksum always reads null, and setting either has no effect.
    /// </summary>
    [Serializable]
    public class SimpleListItem : IListItem, IBinarizable
    {
        protected int _list_id;
        protected string _list_name;
        protected int _list_color;
        public SimpleListItem() { }
        public SimpleListItem(int id, string name, int color = 0)
        {
            _list_id = id;
            _list_name = name;
            _list_color = color;
        }
        public int list_id { get { return _list_id; } set { _list_id = value; } }
        public string list_name { get { return _list_name; } set { _list_name = value; } }
        public int list_color { get { return _list_color; } set { _list_color = value; } }
        public bool touched { get { return false; } set { } }

        public string checksum { get { return null; } set { } }

        /// <summary>
        /// A null name is written as "", so it reads back as an empty string rather than null.
        /// </summary>
        public virtual void binary_write(BinaryWriter bw)
        {
            bw.Write(_list_id);
            bw.Write(_list_name ?? "");
            bw.Write(_list_color);
        }
        public virtual void binary_read(BinaryReader br)
        {
            _list_id = br.ReadInt32();
            _list_name = br.ReadString();
            _list_color = br.ReadInt32();
        }
    }
    /// <summary>
    /// A serializable list of colored entries.
    /// </summary>
    public class ColoredList : IBinarizable
    {
        public SimpleListItem[] elements;

        public ColoredList() { }
        /// <summary>
        /// Entry ids are positions 0 to n - 1, and colors must be at least as long as names.
        /// </summary>
        public ColoredList(string[] names, int[] colors)
        {
            elements = new SimpleListItem[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                this.elements[i] = new SimpleListItem(i, names[i], colors[i]);
            }
        }
        public SimpleListItem this[int index]
        {
            get { return elements[index]; }
            set { elements[index] = value; }
        }
        /// <summary>
        /// Builds a new array on each call, so editing it does not change elements.
        /// </summary>
        public string[] names
        {
            get
            {
                return elements.Select(x => x.list_name).ToArray();
            }
        }
        /// <summary>
        /// Also a fresh array on each call.
        /// </summary>
        public int[] colors
        {
            get
            {
                return elements.Select(x => x.list_color).ToArray();
            }
        }
        /// <summary>
        /// The whole list is read and written as one array of SimpleListItem records.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            elements = br.ReadArrayOfBin<SimpleListItem>();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(elements);
        }
    }
}
