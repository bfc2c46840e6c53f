/*
 * Loads banned words from text assets into a singleton and uses them to mask or reject text,
 * matching substrings without regard to case.
 */
using UnityEngine;
using System.Collections.Generic;

public class ProfanityFilter : MonoBehaviour {

	static public ProfanityFilter Instance = null;

    public List<TextAsset> source = new List<TextAsset>();
	private List<string> bannedWords = new List<string>();
	
	// Use this for initialization
	public void Awake() {
		// Only the first instance becomes Instance and loads words; later instances stay unused.
		if(Instance == null){
			Instance = this;
			Init();
		}
	}

	void Init() {
		for(int i = 0; i < source.Count; i++){
			// Entries are split on line breaks and '/', trimmed and lowercased, and kept only if
			// longer than two characters.
			var words = source[i].text.Split(new char[]{'\n','\r','/'});
	        for(int j = 0; j < words.Length; j++){
	            string word = words[j];
	            word = word.Trim();
	            if(word.Length > 2){
	                bannedWords.Add(word.ToLower());
	            }
	        }
		}
		
		Debug.Log("profanity filter words: " + bannedWords.Count);
	}
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	private List<int> filteredPoints = new List<int>(64);
	
	public string Filter(string text){
		filteredPoints.Clear();
		for (int i = 0; i < bannedWords.Count; i++)
		{
			// Each hit is starred in a lowercased copy so the loop moves on to the next one, and
			// its positions are recorded; at most 11 hits per word are taken. Those positions are
			// then starred in the original, so "Hello" with "ell" banned gives "H***o" and the
			// rest keeps its case.
			var toCheck = text.ToLower();
			int hitCount = 0;
			while (toCheck.Contains (bannedWords[i]))
			{
				int pos = toCheck.IndexOf(bannedWords[i]);
				
				toCheck = toCheck.Remove (pos, bannedWords[i].Length);
				toCheck = toCheck.Insert (pos, new string('*', bannedWords[i].Length));
				
				for (int j = 0; j < bannedWords[i].Length; j++)
				{
					filteredPoints.Add(pos+j);
				}
				
				hitCount++;
				
				if (hitCount > 10)
				{
					break;
				}
			}
			
		}
		
		
		for (int i = 0; i < filteredPoints.Count; i++)
		{
			text = text.Remove (filteredPoints[i], 1);
			text = text.Insert (filteredPoints[i], "*");
		}
		return text;
	}

	public bool IsAcceptable(string text){
		var acceptable = true;
		var toCheck = text.ToLower();
		// Any banned word found anywhere, even inside a longer word, rejects the whole text.
		for (int i = 0; i < bannedWords.Count; i++)
		{
			if (toCheck.Contains(bannedWords[i]))
			{
				acceptable = false;
				break;
				
			}
		}
		return acceptable;
	}
}
