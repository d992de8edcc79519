/*
 * Profiling hooks whose bodies are empty: tick, tock and Update do nothing, and text is never
 * assigned here.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Base.Performance
{
    /// <summary>
    /// Classe per profile le prestazioni
    /// </summary>
    public static class PC
    {
        public static string text;

        static PC()
        {
        }
        public static void Update()
        {
        }

        public static void tick(string name)
        {
        }

        public static void tock(string name)
        {
		}
    }
}
