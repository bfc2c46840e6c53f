/*
 * Wraps the JSON object of one leaderboard entry; most properties read from it on each access and
 * return empty or zero when a key is missing. Ghost data under "metadata" is parsed lazily, set
 * directly by SetCustomMetadata, or downloaded and stored back by FetchMetadata.
 */
using SimpleJson;
using UnityEngine;
using System;

public class Highscore {
	public SimpleJson.JsonObject json;

	/// <summary>
	/// Each field is set only when its key exists; otherwise fixedFrameTime stays 0 and the other
	/// fields stay null.
	/// </summary>
	public class Metadata {
		public SimpleJson.JsonObject Json;

		public byte[] ghost;
		public byte[] upgrades;
		public string car;
		public int skin;
		public float fixedFrameTime;

		public Metadata(SimpleJson.JsonObject json) {
			Json = json;
			
			if(json.ContainsKey("ghost")) {
				ghost = System.Convert.FromBase64String(json["ghost"].ToString());
			}
			
			if(json.ContainsKey("fixedFrameTime")) {
				fixedFrameTime = json.GetFloat("fixedFrameTime", 0.02f);
			}
			
			if (json.ContainsKey ("upgrades")) {
				upgrades = System.Convert.FromBase64String (json ["upgrades"].ToString());
			}
			
			if (json.ContainsKey ("car")) {
				car = json ["car"].ToString ();
			}

			// The skin name is turned into an index through the car's definition, so it needs car.
			// Any failure in that lookup is logged and gives skin 0.
			if(json.ContainsKey ("skin") && !string.IsNullOrEmpty(car)) {
				try {
					skin = CarManager.Instance.FindCar(car).GetSkinId(json.GetString ("skin", String.Empty));
				}
				catch(Exception e) {
					Debug.LogError(e.Message);
					skin = 0;
				}
			}
		}
	}
	

	Metadata _metadata;
	public Metadata metadata {
		get {
			// The result is cached once built. While "metadata" is missing or null, this returns
			// null and checks again on the next read.
			if (_metadata == null) {
				if (json.ContainsKey ("metadata")) {
					if(json["metadata"] != null) {
						_metadata = new Metadata(json.GetJson("metadata"));
					}
				}
			}
			return _metadata;
		}
	}

	public string country {
		get {
			return json.GetString("country", String.Empty);
		}
	}

	public float time;

	public float score {
		get { return json.GetFloat ("highscore", 0); }
	}

	public string player {
		get { return Utils.UsernameWithClanTag(json.GetString("username", string.Empty), json.GetString("clanTag", string.Empty)); }
	}

	public string car {
		get { return json.GetString("car", string.Empty); }
	}
	
	public string skin {
		get { return json.GetString("skin", string.Empty); }
	}

	public string filterData {
		get { return json.GetString("filterdata", string.Empty); }
	}

	public int highscoreID {
		get { return json.GetInt("id", 0); }
	}

	public int playerRank {
		get { return json.GetInt ("playerrank", 0); }
	}

	public string facebook {
		get { return json.GetString("facebook", string.Empty); }
	}
	public string social {
		get { return json.GetString("social", string.Empty); }
	}
	public int rank {
		get { return json.GetInt ("rank", 0); }
		private set { json["rank"] = value; }
	}

	public string track = string.Empty;

	
	/// <summary>
	/// The rank is written into the given JSON object itself, so the caller's object gets its
	/// "rank" key set; the default is 1.
	/// </summary>
	public Highscore( SimpleJson.JsonObject highscoreItem, int rank = 1) {
		json = highscoreItem;
		this.rank = rank;
	}
	
	/// <summary>
	/// Calls back with null when the id is not positive or the response has no "metadata".
	/// Otherwise it stores the metadata, copies score into time and passes on the parsed Metadata.
	/// </summary>
	public void FetchMetadata(Action<Metadata> callback) {
		if (highscoreID > 0) {
			Backend.Instance.GetMetadata(highscoreID, BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL, (JsonObject json) => {
				JsonObject metadataJson = json.GetJson("metadata");
				
				if(metadataJson == null) {
					Debug.LogError("score is null");
					callback.Invoke(null);
				}
				else {
					this.json["metadata"] = metadataJson;
					time = score;
					_metadata = new Metadata(metadataJson);
					callback.Invoke (metadata);
				}
			}, "Loading ghost", "WAITING_FOR_SERVER"));
		}
		else {
			Debug.LogError("cant fetch metadata for highscore id " + highscoreID);
			callback.Invoke(null);
		}
	}
	
	public void SetCustomMetadata(JsonObject metaData) {
		this.json["metadata"] = metaData;
		_metadata = new Metadata(metaData);
	}
}
