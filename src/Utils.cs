/*
 * Static helpers for the networking and UI code: raw byte packing for strings, floats and
 * little-endian integers; Unix-epoch timestamps; the gzip compression HttpHelper calls; formatting
 * of times and text; wrap-around interpolation for values on a 0-to-1 circle; and checks of the
 * active scene. No state is kept apart from the StringBuilder that HumanTime reuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SimpleJson;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Utils {
	/// <summary>
	/// Copies the string's UTF-16 code units as they lie in memory, two bytes per char.
	/// BytesToString reverses this and needs an even byte count.
	/// </summary>
	public static byte[] StringToBytes(string str){
		byte[] bytes = new byte[str.Length * sizeof(char)];
		System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
		return bytes;
	}

	public static string BytesToString(byte[] bytes){
		char[] chars = new char[bytes.Length / sizeof(char)];
		System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
		return new string(chars);
	}

	public static byte[] ToBytes(List<float> floatList){
		return ToBytes(floatList.ToArray());
	}

	/// <summary>
	/// Uses four bytes per float in machine byte order; FromBytes needs a length that is a multiple
	/// of four.
	/// </summary>
	public static byte[] ToBytes(float[] arr){
		byte[] bytes = new byte[arr.Length * 4];
		Buffer.BlockCopy(arr, 0, bytes, 0, bytes.Length);
		return bytes;
	}

	public static float[] FromBytes(byte[] bytes){
		float[] floatArray = new float[bytes.Length / 4];
		Buffer.BlockCopy(bytes, 0, floatArray, 0, bytes.Length);
		return floatArray;
	}

	/// <summary>
	/// Low byte first: 0x1234 gives byte1 0x34 and byte2 0x12.
	/// </summary>
	public static void ShortToBytes(short val, out byte byte1, out byte byte2){
		byte1 = (byte)(val & 0xff);
		byte2 = (byte)(val >> 8);
	}

	public static byte[] IntToBytes(int val){
		byte[] intBytes = new byte[4];
		// Shifting left and then arithmetically right isolates one byte before the cast, giving
		// little-endian order: 0x12345678 becomes 78 56 34 12.
		intBytes[0] = (byte)((val << 24) >> 24);
		intBytes[1] = (byte)((val << 16) >> 24);
		intBytes[2] = (byte)((val << 8) >> 24);
		intBytes[3] = (byte)(val >> 24);
		return intBytes;
	}

	/// <summary>
	/// Reads four little-endian bytes at offset and advances offset past them, so repeated calls
	/// walk through a buffer.
	/// </summary>
	public static int BytesToInt(byte[] bytes, ref int offset){
		int val = bytes[offset + 3] << 24 | bytes[offset + 2] << 16 | bytes[offset + 1] << 8 | bytes[offset];
		offset += 4;
		return val;
	}

	public static short BytesToShort(byte[] bytes, ref int offset){
		// Bytes 34 12 give 0x1234; FF FF give 65535, which the short cast turns into -1.
		short val = (short)((bytes[offset + 1] << 8) + bytes[offset]);
		offset += 2;
		return val;
	}

	/// <summary>
	/// Returns the time since the Unix epoch in UTC; the variants below truncate it to whole
	/// seconds or milliseconds.
	/// </summary>
	public static TimeSpan TimestampSpan(){
		return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
	}

	public static double TimestampDouble(){
		return TimestampSpan().TotalSeconds;
	}

	public static long TimestampMillis(){
		return (long)TimestampSpan().TotalMilliseconds;
	}

	public static long Timestamp(){
		return (long)TimestampSpan().TotalSeconds;
	}

	public static int TimestampInt(){
		return (int)Timestamp();
	}

	public static string MD5(string input){
		return MD5Helper.MD5.GetMd5String(input);
	}

	public static void RemoveChildren(Transform parent){
		List<Transform> children = new List<Transform>();
		// Children are gathered first, so the destroy loop walks a fixed list rather than the live
		// transform.
		foreach (Transform child in parent){
			children.Add(child);
		}

		foreach (Transform child in children){
			GameObject.Destroy(child.gameObject);
		}
	}

	public static string GetRandomString(int len){
		string str = string.Empty;
		string keyCode = "abcdefghijklmnopqrstuvwxyzo0123456789QWERTYUIOPASDFGHJKLZXCCVBMN";
		for (int i = 0; i < len; i++){
			str += keyCode[UnityEngine.Random.Range(0, keyCode.Length - 1)];
		}

		return str;
	}

	static StringBuilder humanTimeStr = new StringBuilder(32);

	/// <summary>
	/// Formats as [HH:]MM:SS[.cc], showing hours when non-zero or when requested, with no cap at
	/// two digits. For example, 3725.5 with milliseconds gives 01:02:05.50. Returns a dash for
	/// values a TimeSpan cannot hold.
	/// </summary>
	public static string HumanTime(float secs, bool showMilliseconds = false, bool showZeroHours = false){
		if (secs <= TimeSpan.MinValue.TotalSeconds || secs >= TimeSpan.MaxValue.TotalSeconds) return "-";
		TimeSpan time = TimeSpan.FromSeconds(secs);
		humanTimeStr.Length = 0;
		int hours = (int)time.TotalHours;
		if (hours > 0 || showZeroHours){
			if (hours < 10){
				humanTimeStr.Append('0');
			}

			humanTimeStr.Append(hours);
			humanTimeStr.Append(':');
		}

		if (time.Minutes < 10){
			humanTimeStr.Append('0');
		}

		humanTimeStr.Append(time.Minutes);
		humanTimeStr.Append(':');

		if (time.Seconds < 10){
			humanTimeStr.Append('0');
		}

		humanTimeStr.Append(time.Seconds);

		if (showMilliseconds){
			// Milliseconds are cut to two digits, not rounded: 456 ms gives .45, 45 ms gives .04
			// and 7 ms gives .00.
			humanTimeStr.Append('.');
			string right = time.Milliseconds.ToString();
			if (time.Milliseconds < 100){
				humanTimeStr.Append('0');
				if (time.Milliseconds < 10){
					humanTimeStr.Append('0');
				}else{
					humanTimeStr.Append(right[0]);
				}
			}else{
				humanTimeStr.Append(right[0]);
				humanTimeStr.Append(right[1]);
			}
		}

		return humanTimeStr.ToString();
	}

	public static string ToStringFast(float val){
		return string.Empty;
	}

	public static string ToStringFast(double val){
		return string.Empty;
	}

	/// <summary>
	/// Only exactly 1, 2 and 3 get their own suffix, so 21 and 22 get "th".
	/// </summary>
	public static string PositionSuffix(int position){
		string value = "th";
		if (position == 1){
			value = "st";
		} else if (position == 2){
			value = "nd";
		} else if (position == 3){
			value = "rd";
		}

		return value;
	}

	/// <summary>
	/// Treats values as positions on a loop of length 1 and goes the short way round. From 0.9
	/// toward 0.1, the target becomes 1.1, a delta of 0.75 reaches 1.05, and the wrap returns 0.05.
	/// </summary>
	public static float LerpAround01(float from, float target, float delta){
		if (Mathf.Abs(target - from) > 0.5f){
			if (target < from){
				target += 1;
			} else{
				target -= 1;
			}
		}

		from = Mathf.Lerp(from, target, delta);
		if (from > 1){
			from -= 1;
		}

		if (from < 0){
			from += 1;
		}

		return from;
	}

	/// <summary>
	/// Uses the same wrap as LerpAround01 but moves by at most delta: from 0.9 toward 0.1 with
	/// delta 0.15, it reaches 1.05 and wraps to 0.05.
	/// </summary>
	public static float MoveTowardsAround01(float from, float target, float delta){
		if (Mathf.Abs(target - from) > 0.5f){
			if (target < from){
				target += 1;
			} else{
				target -= 1;
			}
		}

		from = Mathf.MoveTowards(from, target, delta);
		if (from > 1){
			from -= 1;
		}

		if (from < 0){
			from += 1;
		}

		return from;
	}

	public static byte[] CompressGzip(byte[] data){
		using (var mso = new MemoryStream()){
			using (GZipStream gs = new GZipStream(mso, CompressionMode.Compress)){
				gs.Write(data, 0, data.Length);
				// Disposing the gzip stream here writes its final block and footer before ToArray
				// reads the buffer. ToArray still works on the closed MemoryStream, and the using
				// block disposes the gzip stream again afterwards.
				gs.Dispose();
				byte[] compressedData = mso.ToArray();
				return compressedData;
			}
		}
	}

	/// <summary>
	/// Throws when data is not valid gzip; HandleJsonResponse catches that and falls back to the
	/// raw text.
	/// </summary>
	public static byte[] DeCompressGzip(byte[] data){
		using (var msi = new MemoryStream(data)){
			using (var gs = new GZipStream(msi, CompressionMode.Decompress)){
				using (var mso = new MemoryStream()){
					gs.CopyTo(mso);
					byte[] decompressedData = mso.ToArray();
					return decompressedData;
				}
			}
		}
	}

	#region String Misc

	/// <summary>
	/// Wraps a non-empty tag in a green rich-text color tag with a trailing space. A null or empty
	/// tag gives an empty string, so UsernameWithClanTag then returns the bare name.
	/// </summary>
	public static string GetTag(string tag){
		if (!string.IsNullOrEmpty(tag)){
			return "<color=#00FF00FF>[" + tag + "]</color> ";
		} else{
			return string.Empty;
		}
	}

	public static string UsernameWithClanTag(string username, string tag){
		return GetTag(tag) + username;
	}

	/// <summary>
	/// Null entries print as "null" and items are separated by a comma and a space; an empty array
	/// gives an empty string.
	/// </summary>
	public static string GetStringList(object[] arr){
		if (arr.Length > 0){
			string[] stringList = new string[arr.Length];
			for (int i = 0; i < stringList.Length; i++){
				stringList[i] = arr[i] != null ? arr[i].ToString() : "null";
			}

			return string.Join(", ", stringList);
		}

		return string.Empty;
	}

	public static string[] GetStringArray(byte[] bytes){
		var result = new string[bytes.Length];
		for (int i = 0; i < bytes.Length; i++){
			result[i] = bytes[i].ToString();
		}
		return result;
	}

	/// <summary>
	/// Returns true only if the lengths match and each pair is equal by the Equals of the first
	/// array's element.
	/// </summary>
	public static bool CompareArrays<T>(T[] arr1, T[] arr2){
		if (arr1.Length != arr2.Length){
			return false;
		}

		for (int i = 0; i < arr1.Length; i++){
			if (!arr1[i].Equals(arr2[i])){
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Puts the separator only between elements, so {1,2,3} gives "1,2,3".
	/// </summary>
	public static string Join<T>(T[] arr, string join = ","){
		string str = string.Empty;
		for (int i = 0; i < arr.Length; i++){
			str += arr[i].ToString();
			if (i < arr.Length - 1){
				str += join;
			}
		}

		return str;
	}
	#endregion

	#region scene related

	public static bool IsMainMenu(){
		return SceneManager.GetActiveScene().name == Singleton.mainmenuScene;
	}

	public static bool IsSplashScreen(){
		return SceneManager.GetActiveScene().name == Singleton.splashScene;
	}

	public static bool IsInitMenu(){
		return SceneManager.GetActiveScene().name == Singleton.initScene;
	}

	/// <summary>
	/// True for any scene other than the three named ones.
	/// </summary>
	public static bool IsGameScene(){
		return !IsMainMenu() && !IsSplashScreen() && !IsInitMenu();
	}
	#endregion
}
