/*
 * Debug tool that turns ghost replays stored as JSON text assets into Highscore entries. While G
 * is held, it passes them to GameManager.TestGhosts along with a track name, and each asset's
 * "meta" object becomes the entry's metadata.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;

public class GhostViewer : MonoBehaviour {
	string track;
	public List<TextAsset> ghostJson = new List<TextAsset>();
	List<Highscore> highScores = new List<Highscore>();

	void Start () {
	
	}

	/// <summary>
	/// Unlike LoadGhosts, this also fills track and time from the asset's "name" and "time".
	/// </summary>
	public static Highscore GetGhostFromText(TextAsset ghostData) {
		var json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(ghostData.text);
		var meta = json.GetJson("meta");
		var highscore = new Highscore(new JsonObject());
		highscore.SetCustomMetadata(meta);
		highscore.track = json.GetString("name", string.Empty);
		highscore.time = json.GetFloat("time", 0);
		return highscore;
	}

	public void LoadGhosts() {
		highScores.Clear();
		for(int i = 0; i < ghostJson.Count; i++) {
			var json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(ghostJson[i].text);
			var meta = json.GetJson("meta");
			var highscore = new Highscore(new JsonObject());
			highscore.SetCustomMetadata(meta);
			highScores.Add(highscore);
			// track keeps only the name of the last asset, so with mixed assets only that one name
			// is passed on.
			track = json.GetString("name", string.Empty);
		}
	}

	void Update () {
		// GetKey is true on every frame the key is held, so the assets are parsed again on each of
		// those frames.
		if (Input.GetKey(KeyCode.G)) {
			LoadGhosts();
			GameManager.TestGhosts(highScores.ToArray(), track);
		}
	}
}
