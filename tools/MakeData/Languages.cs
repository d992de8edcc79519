using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// The languages the options offer (terms.languages): a dictionary for each beside English, with no texts of
	/// its own, so that every key shows its English text (LocString.localization falls back to Dictionaries[1]).
	/// </summary>
	static partial class Program
	{
		static void Languages()
		{
			for (int i = 2; i < LanguagePreferences.Languages.Length; i++)
				Save($"Data/Dictionary_{LanguagePreferences.Languages[i]}.bin", new LocalDictionary());
		}
	}
}
