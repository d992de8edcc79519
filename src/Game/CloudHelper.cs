/*
 * Converts names to and from a form without slashes, equals signs or spaces by swapping each for a
 * marker; the outer slashes trimmed by encode_name are not restored.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System;

namespace PELRILOR.Game
{
    public class CloudHelper
    {


        public static string encode_name(string name)
        {
            return name.Trim('/').Replace("/", "._.").Replace("=", "~equal~").Replace(" ", "~space~");
        }

        public static string decode_name(string encoded_name)
        {
            return encoded_name.Replace("._.", "/").Replace("~equal~", "=").Replace("~space~", " ");

        }


   }


}
