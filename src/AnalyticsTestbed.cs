/*
 * Load-tests the analytics client: each frame it adds elapsed time, and once that passes a random
 * threshold it sends an event with random type and payload and counts it in eventStats. Upload
 * responses arrive through the OnResponse subscription made in Awake and are stored with their
 * response time in uploadStats. Both helpers are static, so every instance feeds the same figures,
 * and only the first instance to wake draws them.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJson;
using VallaNex;

public class AnalyticsTestbed : MonoBehaviour
{
	private static AnalyticsTestbed FirstInstance;
	private static StatisticsHelper uploadStats = new StatisticsHelper();
	private static StatisticsHelper eventStats = new StatisticsHelper();

	private float eventTimer = 0;

	private void Awake()
	{
		if (FirstInstance == null)
			FirstInstance = this;
		Analytics.OnResponse += OnAnalyticsResponse;
	}

	private void OnDestroy()
	{
		Analytics.OnResponse -= OnAnalyticsResponse;
	}
	
	private void OnAnalyticsResponse(float responseTime)
	{
		uploadStats.messages.Add(new StatisticsHelper.StatsData(responseTime));
	}

	// Update is called once per frame
	void Update ()
	{
		eventTimer += Time.deltaTime;
		// The threshold is redrawn on every frame, so the gap between events varies from about 0.7
		// to 2 seconds.
		if (eventTimer > Random.Range(0.7f, 2f))
		{
			eventTimer = 0;
			// The integer overload of Random.Range excludes its upper bound, so this yields enum
			// values 0 to 3.
			var eventType = (Analytics.EventType)Random.Range(0, 4);
			var data1 = Utils.GetRandomString(10) + ":" + Utils.GetRandomString(10) + ":" + Utils.GetRandomString(10);
			JsonObject data2 = null;
			// About half of events carry the extra JSON payload; the rest pass null.
			if (Random.Range(0, 100) >= 50)
			{
				data2 = new JsonObject();
				data2[Utils.GetRandomString(3)] = Utils.GetRandomString(10); 
				data2[Utils.GetRandomString(4)] = Utils.GetRandomString(15); 
				data2[Utils.GetRandomString(5)] = Utils.GetRandomString(30); 
				data2[Utils.GetRandomString(6)] = Random.Range(0, 999999); 
				data2[Utils.GetRandomString(7)] = Random.Range(0, 999999); 
				data2[Utils.GetRandomString(8)] = Random.Range(0, 999999); 
			}

			Analytics.Instance.Event(eventType, data1, data2);
			eventStats.messages.Add(new StatisticsHelper.StatsData(null));
		}
		
		uploadStats.Update();
		eventStats.Update();
	}

	void OnGUI()
	{
		if (this == FirstInstance)
		{
			GUILayout.Label("Events/sec: " + eventStats.PerSecond());
			GUILayout.Label("Uploads/sec: " + uploadStats.PerSecond());
			GUILayout.Label("Avg response time: " + AverageResponseTime());
		}
	}

	private float AverageResponseTime()
	{
		// Returns -1 before any response has been recorded; otherwise it returns the mean of the
		// stored response times.
		if (uploadStats.messages.Count == 0)
			return -1;

		float sum = 0;
		for (int i=0; i<uploadStats.messages.Count; ++i)
		{
			sum += (float)uploadStats.messages[i].data;
		}
		return sum / uploadStats.messages.Count;
	}
}
