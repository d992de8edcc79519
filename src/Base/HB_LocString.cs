/*
 * Keeps localized text for string keys in a static array of per-language dictionaries and lets
 * LocString instances read, write and rename their entries; a log receiver and two
 * coordinate-tagged value holders sit alongside. Language 0 has no dictionary and shows the key
 * itself, and dictionary 1 is the fallback for higher languages. The static lang selects the
 * active language for every lookup. Key generation and renaming touch every non-null dictionary,
 * and deserialized instances re-register themselves through generate_key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using Microsoft.Xna.Framework.Input;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Xna.Framework.Media;
using Path = System.IO.Path;
using FileMode = System.IO.FileMode;


namespace PELRILOR.Base{
	/// <summary>
	/// Forwards both log calls unchanged to MyDebug.
	/// </summary>
	public class DebugLogReceiver : ILogReceiver{
		public void WriteLine(string text){
			MyDebug.WriteLine(text);
		}

		public void LogMessage(string text){
			MyDebug.LogMessage(text);
		}
	}

	#region Localization

	[Serializable]
	public class LocString{
		public string key;

		public static int autogen_index;
		/// <summary>
		/// Holds the last key set through this instance; the language-0 array setter compares
		/// against it to detect an edit.
		/// </summary>
		private string temp_key;

		/// <summary>
		/// Clamped to 0..ApplicationSettings.MaxLanguage. Because it is static, changing it
		/// switches every LocString at once.
		/// </summary>
		public static int lang{
			get{ return _lang; }
			set{ _lang = Mathf.Clamp(value, 0, ApplicationSettings.MaxLanguage); }
		}
		
		/// <summary>
		/// Falls back to dictionary 1 when the active language lacks the key, and to a one-element
		/// array holding the key when neither has it.
		/// </summary>
		public static string[] getArray(string key){
			if(lang == 0)
				return new string[]{key};
			
			string[] result = null;
			
			if(!Dictionaries[lang].TryGetValue(key, out result)){
				if(!Dictionaries[1].TryGetValue(key, out result))
					return new string[]{key};
			}
			
			return result;			
			
		}
		
		
		
		public LocString(string key){
			this.key = tryregister(key);
			this.temp_key = key;
		}



		public bool Simplify(object original_item, int index, string format = null){
			return false;
		}

		public static void begin_load_pertinency(string code){
		}

		public static void end_pertinency(){
		}

		public static string tryregister(string key){
			return key;
		}

		/// <summary>
		/// Unlike getArray, this falls back to dictionary 1 only above language 1, and a missing
		/// active dictionary throws instead of falling back. Returns the entry's first text.
		/// </summary>
		public string localization{
			get{
				if(lang == 0)
					return key;
				
				string[] result = null;
				
				if(Dictionaries[lang] == null)
					throw new NullReferenceException($"Dictionaries[{lang}] is null");
				
				if(!Dictionaries[lang].TryGetValue(key, out result)){
					if(lang <= 1 || !Dictionaries[1].TryGetValue(key, out result))
						return key;
					
					if(result == null)
						return key;
				}
				
				if(result == null)
					throw new NullReferenceException("result is null");
				
				return result[0];
			}
		}
		
		public string[] localization_array{
			get{
				if(lang == 0)
					return new string[]{key};
				string[] result = null;
				
				if(!Dictionaries[lang].TryGetValue(key, out result)){
					if(lang <= 1 || !Dictionaries[1].TryGetValue(key, out result))
						return new string[]{key};
				}
				return result;
			}

			// At language 0 the first element renames the key. At other languages the array
			// replaces the active entry, creating an AUTO key first when the key is blank, unless
			// the first text is blank too.
			set{
				if(lang == 0){
					if(temp_key != value[0])
						ChangeKey(value[0]);
				}else{
					if(string.IsNullOrWhiteSpace(key)){
						if(string.IsNullOrWhiteSpace(value[0]))
							return;
						this.generate_key("AUTO");
					}
					Dictionaries[lang][key] = value;
				}
			}
		}
		
		public void set_localizations(string loc){
			foreach(var dic in Dictionaries){
				if(dic != null)
					dic[key] = new string[]{loc};
			}
		}
		
		/// <summary>
		/// Each dictionary gets its own clone, so later edits in one language don't show up in the
		/// others.
		/// </summary>
		public void set_localizations(string[] loc){
			foreach(var dic in Dictionaries){
				if(dic != null)
					dic[key] = (string[])loc.Clone();
			}
		}

		/// <summary>
		/// A blank key gets a fresh one from the prefix, and an AUTO key is renamed when a non-AUTO
		/// prefix is supplied. The text is then written to every language.
		/// </summary>
		public void set_localizations(string new_localization, string suggested_key_prescript){
			
			if(string.IsNullOrWhiteSpace(key)){
				
				if(string.IsNullOrWhiteSpace(new_localization))
					return;
				
				this.generate_key(suggested_key_prescript);
			}else if(!suggested_key_prescript.StartsWith("AUTO") && this.key.StartsWith("AUTO")){
				var new_key = autogen_key(suggested_key_prescript);
				ChangeKey(new_key);
			}
			
			foreach(var dic in Dictionaries){
				if(dic != null)
					dic[key] = new string[]{new_localization};
			}
		}


		/// <summary>
		/// Under the new unused key, each dictionary receives a copy of the entry stored under the
		/// prefix, or [prefix] when there is none.
		/// </summary>
		public void generate_key(string pre){
			key = autogen_key(pre);
			foreach(var dic in Dictionaries){
				if(dic != null){
					if(!dic.TryGetValue(pre, out string[] value)){
						value = new string[]{pre};
					}
					dic[key] = value.ToArray();
				}
			}

			temp_key = key;
		}
		
		/// <summary>
		/// Tries the prefix as is, then prefix#N using the shared static counter, until no
		/// dictionary holds the key. With "Title" taken and autogen_index 5, the result is
		/// "Title#5" and the counter moves to 6.
		/// </summary>
		string autogen_key(string pre){
			string key = pre ?? "";
			
			while(Dictionaries.Any(dictionary => dictionary != null && dictionary.ContainsKey(key))){
				key = $"{pre}#{autogen_index++}";
			}
			
			return key;
		}
		
		/// <summary>
		/// Moves each dictionary's entry from the old key to the new one, creating [new_key] where
		/// the old key had none. Blank keys are replaced by a fixed placeholder key, and the method
		/// always returns true.
		/// </summary>
		private static bool CopyLocalizationOver(string old_key, string new_key){
			foreach(var dic in Dictionaries){
				if(dic != null){
					string[] locs = null;
					
					if(string.IsNullOrWhiteSpace(old_key))
						old_key = "*#*TEMP_DELKEY*#*";
					
					if(dic.TryGetValue(old_key, out locs))
						dic.Remove(old_key);
					
					if(locs == null)
						locs = new string[]{new_key};
					
					if(string.IsNullOrWhiteSpace(new_key))
						new_key = "*#*TEMP_DELKEY*#*";
					
					dic[new_key] = locs;
				}
			}
			
			
			return true;
		}
		
		/// <summary>
		/// Returns false when any language dictionary already holds the new key. temp_key is
		/// updated before that check, so it records the requested key either way.
		/// </summary>
		public bool ChangeKey(string new_key){
			
			temp_key = new_key;
		
			string old = this.key;
			
			for(int i = 1; i < Dictionaries.Length; i++){
				if(Dictionaries[i].ContainsKey(new_key))
					return false;
			}
		
			CopyLocalizationOver(old, new_key);
		
			this.key = new_key;
			return true;
		}
		
		
		/// <summary>
		/// Unlike ChangeKey, this leaves the old entries in place. When dictionary 1 lacks the new
		/// key, each dictionary without it gets a copy of the current texts, or [""] if there are
		/// none. The key changes and true is returned even when nothing was copied.
		/// </summary>
		public bool ChangeKeyWithRelink(string new_key){
			string[] ret = null;

			if(!Dictionaries[1].ContainsKey(new_key)){
				for(int i = 1; i < Dictionaries.Length; i++){
					if(!Dictionaries[i].ContainsKey(new_key)){
						Dictionaries[i].TryGetValue(key, out ret);
						
						if(ret != null){
							ret = ret.ToArray();
						}else{
							ret = new string[]{""};
						}
						Dictionaries[i][new_key] = ret;
					}
				}
				
			}
			this.key = new_key;
			return true;
		}

		public static string get(string key){
			if(lang == 0)
				return key;
			string[] result = null;
			
			if(!Dictionaries[lang].TryGetValue(key, out result)){
				if(!Dictionaries[1].TryGetValue(key, out result))
					return key;
			}
			return result[0];
		}

		public override string ToString(){
			return localization;
		}

		public static implicit operator string(LocString loc){
			return loc != null ? loc.ToString() : "";
		}

		
		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context){
			if(string.IsNullOrWhiteSpace(key))
				return;
			// Re-registers under the part before the first '#', keeping its own stored texts:
			// "Title#12" becomes "Title" if that is free.
			string old_key = key;
			this.generate_key(key.Split('#')[0]);
			this.copy_localizations_from(old_key);
		}


		/// <summary>
		/// For languages 1 and up, copies the entry under oldkey to the current key; languages
		/// lacking oldkey keep what they had.
		/// </summary>
		public void copy_localizations_from(string oldkey){
			for(int i = 1; i < Dictionaries.Length; i++){
				var dic = Dictionaries[i];
						
				if(dic != null){
					if(dic.TryGetValue(oldkey, out string[] locs)){
						dic[key] = locs.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Index 0 is null because language 0 reads keys directly, and index 1 is the fallback
		/// language.
		/// </summary>
		public static LocalDictionary[] Dictionaries = new LocalDictionary[]{null, new LocalDictionary(), new LocalDictionary()};
		static int _lang = 0;

		public static System.Action load_all_dictionaries;

		public static bool dic_locked = false;

		/// <summary>
		/// Temporarily switches the static lang, reads the text, then restores the previous value;
		/// rlang is clamped like any lang assignment.
		/// </summary>
		public string get_loc(int rlang){
			var l_lang = lang;
			lang = rlang;
			var result = localization;
			lang = l_lang;
			return result;
		}

		public string[] get_locs(int rlang){
			var l_lang = lang;
			lang = rlang;
			var result = localization_array;
			lang = l_lang;
			return result;
		}
		
	}

	#endregion

	/// <summary>
	/// Holds a value tagged with three integer coordinates; ToString prints them as x,y,z,value.
	/// </summary>
	public class IndexedItem<T1>{
		public int x, y, z;
		public T1 value;
		
		public IndexedItem(int x, int y, int z, T1 val){
			this.x = x;
			this.y = y;
			this.z = z;
			this.value = val;
		}
		
		public override string ToString(){
			return $"{x},{y},{z},{value}";
		}
	}

	public class IndexedItem2<T1>{
		public int x, y;
		public T1 value;
		
		public IndexedItem2(int x, int y, T1 val){
			this.x = x;
			this.y = y;
			this.value = val;
		}
		
		public override string ToString(){
			return $"{x},{y},{value}";
		}
	}
}
