/*
 * Holds one actor's database record and moves it to and from a binary stream, after BaseItem's own
 * fields, which are read and written first. binary_read and binary_write must keep the same field
 * order, since nothing in the stream marks where a field starts. While reading, the three message
 * texts are rebuilt from their stored strings, and any message that Simplify reports on marks the
 * actor as touched. The eight anchor slots are in the stream only when the database system version
 * is 194 or higher.
 */
using System;
using System.Linq;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    [Serializable]
    public class Actor : BaseItem
    {
        #region Data

        public const int ACTOR_PARAM_COUNT = 20;

        public string nickname = "";
        public int class_id = 1;
        public int initial_level = 1;
        public int max_level = 99;

        public string character_name = "Actor1";
        public int character_index = 0;

        public string character_hairs = "";

        public string face_name = "";
        public int face_index = 0;

        /// <summary>
        /// The initializer gives five zero slots, but the parameterless constructor swaps in an
        /// empty list and binary_read builds a new list of the stored length, so neither shown
        /// constructor leaves these five slots in place.
        /// </summary>
        public RList<int> equips = new RList<int>
        {
            0, 0, 0, 0, 0
        };

        public int[] base_params = new int[4];
        public int[] @params = new int[ACTOR_PARAM_COUNT];

        public LocString MessageHealed = new LocString(string.Empty);
        public LocString MessageHit = new LocString(string.Empty);

        public LocString MessageTaunt = new LocString(string.Empty);

        public AnchorPoint[] anchors = new AnchorPoint[8];
        #endregion Data

        #region Constructors

        /// <summary>
        /// Starts with an empty equipment list rather than the five-slot default.
        /// </summary>
        public Actor()
        {
            equips = new RList<int>();
        }

        public Actor(BinaryReader br)
        {
            binary_read(br);
        }

        #endregion

        #region Binarizable
        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
            nickname = br.ReadString();
            class_id = br.ReadInt32();
            initial_level = br.ReadInt32();
            max_level = br.ReadInt32();
            character_name = br.ReadString();
            character_index = br.ReadInt32();
            face_name = br.ReadString();
            face_index = br.ReadInt32();
            // Equipment is stored as a count followed by that many Int32 ids, matching the loop in
            // binary_write.
            int equip_count = br.ReadInt32();
            equips = new RList<int>(equip_count);
            for (int i = 0; i < equip_count; i++)
            {
                equips.Add(br.ReadInt32());
            }
            base_params = br.ReadArrayOf<int>(true);
            @params = br.ReadArrayOf<int>(true);
            // Normalises any stored length to ACTOR_PARAM_COUNT: a 12-entry array is copied into a
            // new 20-entry one with the last 8 left at zero, and a 25-entry array keeps only its
            // first 20.
            if (@params.Length != ACTOR_PARAM_COUNT)
            {
                var temp = @params;
                @params = new int[ACTOR_PARAM_COUNT];
                Array.ConstrainedCopy(temp, 0, @params, 0, Math.Min(temp.Length, @params.Length));
            }
            character_hairs = br.ReadString();

    
            MessageHealed = new LocString(br.ReadString());
            // Simplify gets the actor, its id and a per-message key pattern; when it returns true
            // the actor is flagged as touched.
            if (MessageHealed.Simplify(this, this.id, "{0}_HEALED"))
                this.touched = true;

            MessageHit = new LocString(br.ReadString());
            if (MessageHit.Simplify(this, this.id, "{0}_HIT"))
                this.touched = true;

            MessageTaunt = new LocString(br.ReadString());
            if (MessageTaunt.Simplify(this, this.id, "{0}_TAUNT"))
                this.touched = true;
            #region anchors
            // Reset to eight empty slots before the version check, so a version below 194 yields
            // an actor with no anchors.
            anchors = new AnchorPoint[8];
            if (DataBase.system.version_id >= 194)
            {
                for (int i = 0; i < anchors.Length; i++)
                {
                    // Each slot is preceded by a Boolean: true means an anchor with its direction
                    // data follows, false leaves the slot null.
                    if (br.ReadBoolean())
                    {
                        anchors[i] = new AnchorPoint();
                        anchors[i].directions = DirData.ReadArray(br);
                    }
                }
            }
            #endregion
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
            bw.Write(nickname);
            bw.Write(class_id);
            bw.Write(initial_level);
            bw.Write(max_level);
            bw.Write(character_name);
            bw.Write(character_index);
            bw.Write(face_name);
            bw.Write(face_index);
            bw.Write(equips.Count);
            for (int i = 0; i < equips.Count; i++)
            {
                bw.Write(equips[i]);
            }
            bw.Write(base_params);
            bw.Write(@params);
            bw.Write(character_hairs);

            // Only each message's key string is written; binary_read wraps that string in a new
            // LocString.
            bw.Write(MessageHealed.key);
            bw.Write(MessageHit.key);
            bw.Write(MessageTaunt.key);
            #region anchors
            // Same version gate as the read side; a null slot is written as a lone false so later
            // slots stay in position.
            if (DataBase.system.version_id >= 194)
            {
                for (int i = 0; i < anchors.Length; i++)
                {
                    if (anchors[i] != null)
                    {
                        bw.Write(true);
                        bw.Write(anchors[i].directions);
                    }
                    else
                        bw.Write(false);
                }
            }
            #endregion
        }

        #endregion Binarizable
    }
}
