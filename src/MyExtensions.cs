/*
 * Extension helpers, mostly for reading SimpleJson objects with fallbacks, plus small utilities
 * for Unity UI, lists, streams and strings. The JSON getters share one rule: a key that is missing
 * or holds null gives the default. GetJson, GetArray, GetIntArray and GetStringArray also store a
 * new empty container under that key, so the caller can fill it in place. ParseFromJson uses the
 * typed getters to copy JSON values into an object's public fields by name, and ParseSharedJson
 * feeds it from the shared cloud store.
 */
using SimpleJson;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Reflection;

public static class MyExtensions {
	
	/// <summary>
	/// The value is converted with ToString, so a stored number 5 gives "5". A result that is null
	/// or empty falls back to defaultVal.
	/// </summary>
	public static string GetString(this JsonObject obj, string key, string defaultVal = "") {
		string val = defaultVal;
		if (obj.ContainsKey(key) && obj[key] != null) {
			string tmp = obj[key].ToString();
			if (!string.IsNullOrEmpty(tmp)) {
				val = tmp;
			}
		}
		return val;
	}
	
	/// <summary>
	/// True only when the key exists and holds null. A missing key gives false.
	/// </summary>
	public static bool IsNull(this JsonObject obj, string key) {
		if (obj.ContainsKey(key) && (obj[key] == null)) {
			return true;
		}
		return false;
	}
	
	public static long GetLong(this JsonObject obj, string key, long defaultVal = 0) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			return System.Convert.ToInt64(obj[key]);
		}
		return defaultVal;
	}
	
	/// <summary>
	/// Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5 gives 4.
	/// A value out of range throws OverflowException instead of returning the default.
	/// </summary>
	public static int GetInt(this JsonObject obj, string key, int defaultVal = 0) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			return System.Convert.ToInt32(obj[key]);
		}
		return defaultVal;
	}
	
	public static float GetFloat(this JsonObject obj, string key, float defaultVal = 0) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			return System.Convert.ToSingle(obj[key]);
		}
		return defaultVal;		
	}
	
	public static double GetDouble(this JsonObject obj, string key, double defaultVal = 0) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			return System.Convert.ToDouble(obj[key]);
		}
		return defaultVal;		
	}
	
	/// <summary>
	/// For a missing or null key, a new empty object is stored under the key, so later writes to
	/// the returned object land in obj. A value of another type is logged and answered with a
	/// detached empty object that is not stored.
	/// </summary>
	public static JsonObject GetJson(this JsonObject obj, string key) {
		if (obj == null) {
			Debug.LogError("GetJson on null!!");
			return new JsonObject();
		}
		
		if (obj.ContainsKey(key) && obj[key] != null) {
			try {
				return (JsonObject) obj[key];
			} catch (Exception e) {
				string typeName = obj[key].GetType().Name;
				Debug.LogError(e.Message);
				Debug.LogError("'" + key + "' is type of: " + typeName);
				Debug.LogError(obj[key].ToString());
				return new JsonObject();
			}
		}
		
		JsonObject emptyObj = new JsonObject();
		obj[key] = emptyObj;
		return emptyObj;
	}
	
	public static JsonArray GetArray(this JsonObject obj, string key) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			try {
				return (JsonArray) obj[key];
			} catch (Exception e) {
				string typeName = obj[key].GetType().Name;
				Debug.LogError(e.Message);
				Debug.LogError("'" + key + "' is type of: " + typeName);
				Debug.LogError(obj[key].ToString());
				return new JsonArray();
			}
		}
		
		JsonArray emptyArr = new JsonArray();
		obj[key] = emptyArr;
		return emptyArr;
	}
	
	/// <summary>
	/// This is an unboxing cast, so the stored value must be a boxed bool. Any other type throws
	/// InvalidCastException.
	/// </summary>
	public static bool GetBool(this JsonObject obj, string key, bool defaultValue = false) {
		if (obj.ContainsKey(key) && obj[key] != null) {
			return ((bool) obj[key]);
		}
		return defaultValue;
	}
	
	/// <summary>
	/// A stored int[] is returned as is. A JsonArray is converted element by element, and the
	/// converted copy is not stored back. Any other non-null value is logged and then replaced by a
	/// stored empty array, as a missing key would be.
	/// </summary>
	public static int[] GetIntArray(this JsonObject obj, string key) {
		if (obj.ContainsKey(key)) {
			object val = obj[key];
			if (val != null) {
				try {
					return ((int[]) val);
				} catch (Exception e) {
					if (val.GetType().Name == "JsonArray") {
						return obj.GetArray(key).GetIntList().ToArray();
					} else {
						Debug.LogError(val.ToString());
						Debug.LogError(e.Message);
					}
				}
			}
		} 
		
		int[] arr = new int[0];
		obj[key] = arr;
		return arr;
	}
	
	public static string[] GetStringArray(this JsonObject obj, string key) {
		if (obj.ContainsKey(key)) {
			object val = obj[key];
			if (val != null) {
				try {
					return ((string[]) val);
				} catch (Exception e) {
					if (val.GetType().Name == "JsonArray") {
						return obj.GetArray(key).GetStringList().ToArray();
					} else {
						Debug.LogError(val.ToString());
						Debug.LogError(e.Message);
					}
				}
			}
		} 
		
		string[] arr = new string[0];
		obj[key] = arr;
		return arr;
	}
	
	public static List<int> GetIntList(this JsonArray arr) {
		List<int> ints = new List<int>();
		foreach (object obj in arr) {
			ints.Add(System.Convert.ToInt32(obj));
		}
		return ints;
	}
	
	public static List<byte> GetByteList(this JsonArray arr) {
		List<byte> list = new List<byte>();
		foreach (object obj in arr) {			
			list.Add(System.Convert.ToByte(obj));
		}
		return list;
	}

	public static List<float> GetFloatList(this JsonArray arr) {
		List<float> floats = new List<float>();
		foreach (object obj in arr) {			
			floats.Add(System.Convert.ToSingle(obj));
		}
		return floats;
	}
	
	public static List<string> GetStringList(this JsonArray arr) {
		List<string> strings = new List<string>();
		foreach (object obj in arr) {			
			strings.Add(System.Convert.ToString(obj));
		}
		return strings;
	}
	
	/// <summary>
	/// Equals on boxed values also compares their types, so a stored long 5 does not equal an int
	/// 5. A missing key gives false even when val is null.
	/// </summary>
	public static bool IsSameValue(this JsonObject obj, string key, object val) {
		bool result = false;
		if (obj.ContainsKey(key)) {
			if (obj[key] == null) {
				result = val == null;
			} else {
				result = obj[key].Equals(val);
			}
		}
		return result;
	}
	
	/// <summary>
	/// Writes one line per key as key, tab, value. An empty object gives an empty string.
	/// </summary>
	public static string PrettyPrint(this JsonObject obj) {
		string val = string.Empty;
		foreach (string key in obj.Keys) {
			object valObj = obj[key];
			val += key + "\t" + (valObj == null ? "null" : valObj.ToString()) + "\n";
		}
		return val;
	}
	
	/// <summary>
	/// Copies in 2048-byte chunks until Read returns 0, and returns the total number of bytes
	/// copied.
	/// </summary>
	public static long CopyTo(this System.IO.Stream source, System.IO.Stream destination) {
		byte[] buffer = new byte[2048];
    	int bytesRead;
    	long totalBytes = 0;
    	while((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0) {
        	destination.Write(buffer, 0, bytesRead);
        	totalBytes += bytesRead;
    	}
    	return totalBytes;
	}
	
	/// <summary>
	/// Color is a struct, so the copy is changed and then assigned back. Assigning to image.color.a
	/// directly does not compile.
	/// </summary>
	public static void SetAlpha(this Image image, float alpha) {
		Color tmp = image.color;
		tmp.a = alpha;
		image.color = tmp;
	}
	
	public static void SetAlpha(this TMPro.TextMeshProUGUI text, float alpha) {
		Color tmp = text.color;
		tmp.a = alpha;
		text.color = tmp;
	}
	
	/// <summary>
	/// This is a Fisher-Yates shuffle done in place. Random.Range with int arguments excludes its
	/// upper bound, so k falls in 0..n. For three items, n=2 swaps index 2 with one of 0..2, then
	/// n=1 swaps index 1 with 0 or 1.
	/// </summary>
	public static void Shuffle<T>(this IList<T> list) {
    	int n = list.Count;
		while (n > 1) {
			n--;
  			int k = UnityEngine.Random.Range(0, n+1);
			T value = list[k];
			list[k] = list[n];
			list[n] = value;
		}
	}
	
	/// <summary>
	/// Only public fields whose names are JSON keys are set, and all others keep their values.
	/// Fields of any type other than int, float and string are filled recursively as nested
	/// objects. They are skipped when GetJson returns an empty object, either because the JSON
	/// object is empty or because the value is not an object.
	/// </summary>
	public static void ParseFromJson(this System.Object obj, JsonObject json) {
		List<string> keys = new List<string>(json.Keys);
		
		Type type = obj.GetType();
		FieldInfo[] fields = type.GetFields();
		foreach (FieldInfo field in fields) {
			if (keys.Contains(field.Name)) {
				if (field.FieldType == typeof(int)) {
					field.SetValue(obj, json.GetInt(field.Name, 0));
				} else if (field.FieldType == typeof(float) ) {
					field.SetValue(obj, json.GetFloat(field.Name, 0));
				} else if (field.FieldType == typeof(string)) {
					field.SetValue(obj, json.GetString(field.Name, string.Empty));
				} else {
					JsonObject subJson = json.GetJson(field.Name);
					if (subJson != null && subJson.Keys.Count > 0) {
						ParseFromJson(field.GetValue(obj), subJson);
					}
				} 
				
			}
		}
	}
	
	/// <summary>
	/// The key is the runtime type name plus keySuffix, so a type named Settings with suffix "2"
	/// reads "Settings2". An empty result leaves the object unchanged.
	/// </summary>
	public static void ParseSharedJson(this System.Object obj, string keySuffix = "") {
		string key = obj.GetType().Name + keySuffix;
		JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(key);
		if (json.Keys.Count > 0) {
			ParseFromJson(obj, json);
		}
	}
	
	/// <summary>
	/// Each Add relies on the implicit conversion from int to ObscuredInt. The float and string
	/// overloads do the same for their own types.
	/// </summary>
	public static List<CodeStage.AntiCheat.ObscuredTypes.ObscuredInt> GetObscured(this List<int> input) {
		List<CodeStage.AntiCheat.ObscuredTypes.ObscuredInt> res = new List<CodeStage.AntiCheat.ObscuredTypes.ObscuredInt>();
		for (int i=0; i<input.Count; i ++) {
			res.Add(input[i]);
		}
		return res;
	}
	
	public static List<CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat> GetObscured(this List<float> input) {
		List<CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat> res = new List<CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat>();
		for (int i=0; i<input.Count; i ++) {
			res.Add(input[i]);
		}
		return res;
	}
	
	public static List<CodeStage.AntiCheat.ObscuredTypes.ObscuredString> GetObscured(this List<string> input) {
		List<CodeStage.AntiCheat.ObscuredTypes.ObscuredString> res = new List<CodeStage.AntiCheat.ObscuredTypes.ObscuredString>();
		for (int i=0; i<input.Count; i ++) {
			res.Add(input[i]);
		}
		return res;
	}

        /// <summary>
        /// Returns true when str contains any one of the pieces, and false when no pieces are
        /// given. The inner str.Contains(s) resolves to the instance string method, so it does not
        /// recurse.
        /// </summary>
        public static bool Contains(this string str, params string[] pieces) {
                foreach (string s in pieces) {
                        if (str.Contains(s)) {
                                return true;
                        }
                }
                return false;
        }

        public static bool Contains(this int[] arr, int val) {
                foreach (int i in arr) {
                        if (i == val) {
                                return true;
                        }
                }
                return false;
        }
}
