/*
 * Filters BaseItem.Feature sequences by code, or by code and data_id, and folds the matching
 * values into one number. with_code and with_id are lazy iterators that the aggregate methods
 * consume, so each aggregate walks the list once per call.
 */
using System.Collections.Generic;

namespace PELRILOR.Rpg
{
    public static class FeatureExt
    {
        internal static IEnumerable<BaseItem.Feature> with_code(this IEnumerable<BaseItem.Feature> list, FeatureCode code)
        {
            foreach (var item in list)
                if (item.code == code)
                    yield return item;
        }

        public static IEnumerable<BaseItem.Feature> with_id(this IEnumerable<BaseItem.Feature> list, FeatureCode code, int id)
        {
            foreach (var item in list)
                if (item.code == code)
                    if (item.data_id == id)
                        yield return item;
        }

        /// <summary>
        /// Yields the data_id of each feature with the code, in list order, including duplicates.
        /// </summary>
        public static IEnumerable<int> set_datas(this IEnumerable<BaseItem.Feature> list, FeatureCode code)
        {
            foreach (var item in list)
                if (item.code == code)
                    yield return item.data_id;
        }

        /// <summary>
        /// Multiplies the matching values starting from 1, so no match gives 1, and values 2 and
        /// 0.5 give 1.0.
        /// </summary>
        public static float features_pi(this IEnumerable<BaseItem.Feature> list, FeatureCode code, int id)
        {
            float res = 1;

            foreach (var f in list.with_id(code, id))
                res *= f.value;

            return res;
        }

        public static float features_sum(this IEnumerable<BaseItem.Feature> list, FeatureCode code, int id)
        {
            float res = 0;

            foreach (var f in list.with_id(code, id))
                res += f.value;

            return res;
        }

        /// <summary>
        /// Adds only the negative values: -0.2, 0.3 and -0.1 give -0.3, and a list with no
        /// negatives gives 0.
        /// </summary>
        public static float features_neg_sum(this IEnumerable<BaseItem.Feature> list, FeatureCode code, int id)
        {
            float res = 0;

            foreach (var f in list.with_id(code, id))
                if (f.value < 0)
                    res += f.value;

            return res;
        }

        /// <summary>
        /// Ignores data_id and totals every feature with the code.
        /// </summary>
        public static float features_sum_all(this IEnumerable<BaseItem.Feature> list, FeatureCode code)
        {
            float res = 0;

            foreach (var f in list.with_code(code))
                res += f.value;

            return res;
        }
    }
}
