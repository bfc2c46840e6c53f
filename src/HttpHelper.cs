/*
 * Runs HTTP requests through Unity's WWW class as coroutines on one persistent MonoBehaviour, with
 * gzip in both directions and a 10-second watchdog. WebRequest wraps its arguments in a Request,
 * whose constructor rewrites headers and compresses the body. _WebRequest then starts the request,
 * waits for it, fills in the status fields, raises OnRequestCompleted and hands the WWW to the
 * caller on the main thread. Update polls the shared activeRequests list and, on timeout, removes
 * the request and calls its callback with null; whichever path removes the request first is the
 * one that calls back. WebRequestJson layers HandleJsonResponse on top to turn the reply into a
 * JsonObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SimpleJson;
using UnityEngine;

[ExecuteInEditMode]
public class HttpHelper : MonoBehaviour {
	// ================================================================================================================
	// Globals ========================================================================================================
	private static HttpHelper _instance;

	// ================================================================================================================
	// Unity functions ================================================================================================
	public static HttpHelper Instance{
		// Falls back to a scene search when Awake has not set the field yet, and returns null if
		// no HttpHelper exists in the scene.
		get{
			if (_instance == null){
				_instance = (HttpHelper)FindObjectOfType(typeof(HttpHelper));
			}

			return _instance;
		}

		private set{ _instance = value; }
	}

	private void Awake(){
		// Only the first instance to wake claims the singleton and survives scene loads; later
		// instances are not destroyed here and stay in their scene.
		if (_instance == null){
			_instance = this;
			DontDestroyOnLoad(this.gameObject);
		}
	}
	// ================================================================================================================
	// Web request API ================================================================================================
	public void WebRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<WWW> callback){
		// Header keys are matched exactly, so only the lowercase spelling counts. A null
		// dictionary is left null here and gets a fresh one, with no content-type, in the Request
		// constructor.
		if (headers != null && !headers.ContainsKey("content-type")){
			headers["content-type"] = "text/plain";
		}

		StartCoroutine(_WebRequest(new Request(url, postData, headers, callback)));
	}

	public void WebRequestJson(string url, byte[] postData, Dictionary<string, string> headers,
		Action<JsonObject> callback){
		// Unlike WebRequest, a null dictionary is replaced first, so the JSON content type is set
		// unless the caller already gave a content-type key.
		if (headers == null){
			headers = new Dictionary<string, string>();
		}

		if (headers != null && !headers.ContainsKey("content-type")){
			headers["content-type"] = "application/json";
		}

		WebRequest(url, postData, headers, (WWW www) => { HandleJsonResponse(www, callback); });
	}

	/// <summary>
	/// Returns 0 when there are no response headers or no STATUS entry, so 0 means the code is
	/// unknown rather than an HTTP result.
	/// </summary>
	public static int GetResponseCode(WWW request){
		int result = 0;

		if (request.responseHeaders == null){
			Debug.LogError("no response headers.");
		} else{
			if (request.responseHeaders.ContainsKey("STATUS")){
				result = ParseResponseCode(request.responseHeaders["STATUS"]);
			}
		}

		return result;
	}

	/// <summary>
	/// Takes the second space-separated token, so "HTTP/1.1 404 Not Found" gives 404. A line with
	/// fewer than three tokens, such as "HTTP/1.1 200", logs an error and returns 0. A non-numeric
	/// token also yields 0, because TryParse zeroes its out value.
	/// </summary>
	public static int ParseResponseCode(string statusLine){
		int result = 0;

		string[] components = statusLine.Split(' ');
		if (components.Length < 3){
			Debug.LogError("invalid response status: " + statusLine);
		} else{
			if (!int.TryParse(components[1], out result)){
				Debug.LogError("invalid response code: " + components[1]);
			}
		}

		return result;
	}
	// ================================================================================================================
	// Helper functions  ==============================================================================================
	public void HandleJsonResponse(WWW www, Action<JsonObject> callback){
		// Each branch calls callback once, with null for a missing WWW, a transport error, an
		// empty body or any parse failure.
		if (www == null){
			Debug.LogError("HandleJsonResponse: www is null");
			callback(null);
		} else if (!string.IsNullOrEmpty(www.error)){
			Debug.Log(www.url);
			Debug.Log(www.text);
			Debug.LogError(www.error);
			callback(null);
		} else if (string.IsNullOrEmpty(www.text)){
			Debug.LogError("empty response");
			callback(null);
		} else{
			JsonObject result = null;
			try{
				string data = www.text; // default to raw data
				// The header key is looked up in upper case. If decompression throws, data keeps
				// the raw text and parsing is still attempted.
				if (www.responseHeaders.ContainsKey("CONTENT-ENCODING") &&
				    www.responseHeaders["CONTENT-ENCODING"] == "gzip"){
					try{
						// ... but decompress if flagged as gzip
						data = Encoding.UTF8.GetString(Utils.DeCompressGzip(www.bytes));
					} catch (Exception){
						Debug.Log("Gzip failed, trying to parse raw data.");
					}
				}

				// Any exception in this block, including one from a null responseHeaders, is
				// caught below and leaves result null.
				result = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(data);
			} catch (Exception e){
				Debug.LogError("json parse error: " + www.text);
				Debug.LogException(e);
			}

			callback(result);
		}
	}
	// ================================================================================================================
	// Private methods ================================================================================================
	private IEnumerator _WebRequest(Request req, float delay = .0f){
		// The delay defaults to zero, and WebRequest never passes one.
		yield return new WaitForSecondsRealtime(delay);

		// The request is registered before Run so Update's timeout check can see it; HasTimedOut
		// ignores it until Run stamps the timestamp.
		activeRequests.Add(req);

		WWW www = req.Run();

		yield return www;

		// delay is reused to hold the measured duration once the request ends.
		req.delay = req.Duration;
		req.success = string.IsNullOrEmpty(www.error);
		req.httpStatus = GetResponseCode(www);

		// Raised for every finished WWW, including ones Update already timed out and answered with
		// null.
		if (OnRequestCompleted != null){
			OnRequestCompleted(req);
		}

		// If Update removed the request on timeout, its callback has already run with null, so
		// this late result is not delivered.
		if (activeRequests.Contains(req)){
			activeRequests.Remove(req);

			if (!string.IsNullOrEmpty(www.error)){
				if (Backend.AccountInUse){
					Debug.LogError("Not trying again: account in use!");
				}
				else{
					Debug.LogError("Request failed! " + Time.realtimeSinceStartup + " " + req.url);
				}
			}

			// The caller's callback is queued onto the main thread rather than called inline.
			UnityThreadDispatcher.RunOnMainThread(delegate{
				req.callback(www);
			});
		}
	}
	// ================================================================================================================
	// Private variables ==============================================================================================
	private List<Request> activeRequests = new List<Request>();

	public static event Action<Request> OnRequestCompleted;

	// ================================================================================================================
	// Unity functions ================================================================================================
	private void Update(){
		// Walks backwards so RemoveAt does not shift entries that are still to be visited.
		for (int i = activeRequests.Count - 1; i >= 0; i--){
			Request req = activeRequests[i];
			if (req != null && req.HasTimedOut()){
				Debug.LogError(Time.realtimeSinceStartup + "\tCustom timeout for web request reached");
				activeRequests.RemoveAt(i);
				// Called inline with null. The later completion in _WebRequest then finds the
				// request gone and skips its own callback.
				req.callback(null);
			}
		}
	}
	// ================================================================================================================
	// Request class ==================================================================================================

	public class Request {
		/// <summary>
		/// Set by Run and zero until then, which HasTimedOut treats as not started.
		/// </summary>
		public float timestamp;
		public string url;
		public byte[] postData;
		public Dictionary<string, string> headers;
		public Action<WWW> callback;
		public float delay;
		public bool success;
		public int httpStatus;

		public Request(string url, byte[] postData, Dictionary<string, string> headers, Action<WWW> callback){
			this.url = url;
			this.postData = postData;
			this.headers = headers;
			this.callback = callback;
			// Runs at construction, so postData and headers hold their sent form from here on.
			SetCompressionHeaders();
		}

		public float Duration{
			get{ return Time.realtimeSinceStartup - timestamp; }
		}

		/// <summary>
		/// Every request asks for gzip replies and a closed connection. A body is gzipped and
		/// flagged with content-encoding unless content-type starts with multipart/form-data. A
		/// JSON body from WebRequestJson is therefore compressed, while a form upload is sent
		/// unchanged.
		/// </summary>
		private void SetCompressionHeaders(){
			if (headers == null){
				headers = new Dictionary<string, string>();
			}

			headers["accept-encoding"] = "gzip";
			headers["connection"] = "close";

			if (postData != null){
				if (!headers.ContainsKey("content-type") ||
				    !headers["content-type"].StartsWith("multipart/form-data"))
				{
					headers["content-encoding"] = "gzip";
					postData = Utils.CompressGzip(postData);
				}
			}
		}

		public WWW Run(){
			string requestType = postData != null ? "POST" : "GET";
			timestamp = Time.realtimeSinceStartup;

			// Unity's WWW sends a POST when postData is non-null and a GET otherwise.
			return new WWW(url, postData, headers);
		}

		/// <summary>
		/// Times out ten seconds after Run, counted in real time, so the time scale does not
		/// stretch it.
		/// </summary>
		public bool HasTimedOut(){
			if (timestamp == 0){
				return false;
			}

			return Duration > 10f;
		}
	}
}
