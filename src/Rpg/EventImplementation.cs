/*
 * Stores one placed instance of an event template (integer position with fractional offsets,
 * layer, template, variant, creator and direction) and converts it to and from a binary stream.
 * binary_write and binary_read both branch on the shared static Map.current_version_id, so a
 * stream can be read back only while that value matches the one used for writing. Fields are
 * appended in version order, and each version threshold adds fields after the earlier ones.
 * ToString looks up the template by index to build a label.
 */
using System;
using PELRILOR.Base;
using System.IO;
using System.Linq;


namespace PELRILOR.Rpg
{
    [Serializable]
    public class EventImplementation : IBinarizable
    {
        public int id;
        /// <summary>
        /// Whole-number part of the position; dx and dy below hold the fractional remainder split
        /// off by the constructor.
        /// </summary>
        public int x, y, z;
        public float dx, dy;
        public int template_id;
        public Customization[] customizations;
        public int assigned_chunk = -1;
        public int player_creator = -1;
        public int dir = -1;

        public int variant_id;

        //Serialization
        public EventImplementation()
        {
        }

        /// <summary>
        /// The cast truncates toward zero: x = 3.75 gives this.x = 3 and dx = 0.75, while x = -1.25
        /// gives this.x = -1 and dx = -0.25.
        /// </summary>
        public EventImplementation(int id, int template_id, int variant_id, int player_creator, float x, float y, int z, int dir)
        {
            this.id = id;
            this.template_id = template_id;
            this.variant_id = variant_id;
            this.x = (int)x;
            this.y = (int)y;
            this.z = z;
            this.dx = x - this.x;
            this.dy = y - this.y;
            this.player_creator = player_creator;

            this.dir = dir;
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(x);
            bw.Write(y);
            bw.Write(z);
            bw.Write(template_id);

            if (Map.current_version_id >= 71)
            {
                bw.Write(dx);
                bw.Write(dy);

                if (Map.current_version_id >= 76)
                {
                    // Turns an empty array into null on the instance itself before writing; a null
                    // array is left as is because the null-conditional comparison is false.
                    if (customizations?.Length == 0)
                    {
                        customizations = null;
                    }

                    bw.Write(customizations);


                    if (Map.current_version_id >= 99)
                    {
                        bw.Write(variant_id);

                        if (Map.current_version_id >= 104)
                        {
                            bw.Write(player_creator);

                            if (Map.current_version_id >= 130)
                            {
                                bw.Write(dir);
                            }
                        }
                    }
                }
            }
        }

        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();

            template_id = br.ReadInt32();

            // Each early return stops at the last field that existed in that version, so later
            // fields keep their current values (for a new instance: dx/dy 0, customizations null,
            // variant_id 0, player_creator and dir -1).
            if (Map.current_version_id < 71) return;

            dx = br.ReadSingle();
            dy = br.ReadSingle();

            if (Map.current_version_id < 76) return;

            customizations = br.ReadArrayOfBin<Customization>();

            if (Map.current_version_id < 99) return;

            variant_id = br.ReadInt32();

            if (Map.current_version_id < 104) return;


            player_creator = br.ReadInt32();



            if (Map.current_version_id < 130) return;

            dir = br.ReadInt32();



        }

        public override string ToString()
        {
            // Yields null when the template table is null or template_id is outside it, which
            // falls back to the default type name.
            var template = DataBase.event_templates?.ElementAtOrDefault(template_id);

            if (template == null) return base.ToString();

            if (variant_id > 0)
                return $"{template.name}[v:{variant_id}] id:{id},xyz:{x},{y},{z}";
            return $"{template.name} id:{id},xyz:{x},{y},{z}";
        }
    }
}
