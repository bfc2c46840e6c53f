/*
 * Tracks one car's progress through the scene's ordered checkpoint list, counting laps and raising
 * static events for passed checkpoints, finished laps and missed checkpoints. Trigger entries
 * drive the logic: NextCheckpoint holds the expected index, which advances and wraps around, and
 * index 0 is the finish line. Race events reset or record state; Start subscribes to them and
 * OnDestroy unsubscribes. Triggers are ignored entirely when the car is missing, not local or a
 * ghost.
 */
using UnityEngine;

public class LapCheck : MonoBehaviour
{
    public static event System.Action<LapCheck> OnFinishedLap;
    public static event System.Action<LapCheck, Checkpoint> OnCheckpoint;
	public static event System.Action<LapCheck> OnMissedCheckpoint;
    public ArcadeCarController car { get; private set; }
	public int CurrentLap { get; private set; }
	public Checkpoint LatestCheckpoint { get; private set; }

	private float totalTime = 0;
	/// <summary>
	/// Returns the stored finish time once one is set; otherwise it returns live elapsed server
	/// time, e.g. ServerTime 105.5 with RaceStartedAt 100 gives 5.5.
	/// </summary>
	public float TotalTime
	{
		get
		{
			if (totalTime > 0)
				return totalTime;
			else
				return (float)(MultiplayerHelper.ServerTime - Race.Instance.RaceStartedAt);
		}
		set
		{
			totalTime = value;
		}
	}	
	public int NextCheckpoint { get; private set; }
	/// <summary>
	/// When true, the next checkpoint entered is accepted as the car's new position regardless of
	/// order, and the flag is consumed.
	/// </summary>
	public bool allowNextMissedCheckpoint = false;

    public bool DisableEvents
    {
        get
        {
            return car == null || !car.IsLocal() || car.IsGhost();
        }
    }

    void Start()
    {
		CurrentLap = 1;
		car = GetComponent<ArcadeCarController>();
		Race.OnRaceStart += OnRaceStart;
		Race.OnPlayerFinished += OnPlayerFinished;
		Race.OnResetGame += OnResetGame;
    }

	/// <summary>
	/// Unlike OnRaceStart, this also clears totalTime, so TotalTime goes back to live elapsed time.
	/// </summary>
	void OnResetGame() 
	{		
		NextCheckpoint = 1;
		CurrentLap = 1;
		LatestCheckpoint = SceneReferences.Instance.Checkpoints[0];
		totalTime = 0;
	}

	void OnPlayerFinished(ArcadeCarController car, float time)
	{
		if (car == this.car)
			totalTime = time;
	}

	void OnDestroy()
	{
		Race.OnRaceStart -= OnRaceStart;
		Race.OnPlayerFinished -= OnPlayerFinished;
		Race.OnResetGame -= OnResetGame;
	}

	void OnRaceStart()
	{
		NextCheckpoint = 1;
		CurrentLap = 1;
		LatestCheckpoint = SceneReferences.Instance.Checkpoints[0];
	}

	void Checkpoint(int checkpoint, Checkpoint t)
	{
		LatestCheckpoint = t;

        if (OnCheckpoint != null && !DisableEvents)
            OnCheckpoint(this, t);
	}
    
	/// <summary>
	/// The event fires before the increment, so listeners see the lap just completed as CurrentLap.
	/// </summary>
	void OnEndLap()
	{
        if (OnFinishedLap != null && !DisableEvents)
            OnFinishedLap(this);
		CurrentLap ++;
	}

	public void OnTriggerEnter(Collider collider)
	{
        if (DisableEvents)
            return;

		if (Race.Instance.RaceState != Race.State.STARTED)
			return;

		var checkpoint = collider.GetComponent<Checkpoint>();
		if (checkpoint != null)
		{
			if (allowNextMissedCheckpoint)
			{
				allowNextMissedCheckpoint = false;
				// Resyncs so the match check below succeeds; latest wraps to the last index, e.g.
				// entering index 0 of 5 checkpoints makes latest 4, which lets the finish-line
				// branch count the lap.
				NextCheckpoint = SceneReferences.Instance.Checkpoints.IndexOf(checkpoint);
				int latest = NextCheckpoint - 1;
				if (latest < 0)
					latest = SceneReferences.Instance.Checkpoints.Count - 1;
				LatestCheckpoint = SceneReferences.Instance.Checkpoints[latest];
			}

			//correct checkpoint
			if (checkpoint == SceneReferences.Instance.Checkpoints[NextCheckpoint])
			{
				// Edge case for when next checkpoint is finish line! 
				if(NextCheckpoint == 0)
				{
					// A lap counts only when the final checkpoint was the latest one passed;
					// NextCheckpoint still advances either way.
					if(LatestCheckpoint == SceneReferences.Instance.Checkpoints[SceneReferences.Instance.Checkpoints.Count - 1])
					{
						Checkpoint(SceneReferences.Instance.Checkpoints.Count - 1, checkpoint);
						OnEndLap();
					}
				}
				else
				{
					Checkpoint(NextCheckpoint-1, checkpoint);
				}
				NextCheckpoint ++;

				// With 5 checkpoints, passing index 4 makes NextCheckpoint 4 + 1 = 5, which wraps
				// to 0, the finish line.
				if (NextCheckpoint >= SceneReferences.Instance.Checkpoints.Count)
					NextCheckpoint = 0; //Reset next checkpoint to the first one
			}
			// not the checkpoint we want next
			else if(LatestCheckpoint != checkpoint)
			{
				car.ResetToCheckpoint(true);

				if (OnMissedCheckpoint != null)
					OnMissedCheckpoint(this);
			}
		}
	}

	public void SetLap(int lap)
	{
		CurrentLap = lap;
	}
}
