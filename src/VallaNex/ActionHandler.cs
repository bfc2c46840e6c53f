using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VallaNex.Easing;

namespace VallaNex
{
	/// <summary>
	/// Runs tweens over frames. Every call on the handler starts a new sequence, and sequences run
	/// side by side; calls chained on the returned sequence run one after another. Nothing runs
	/// until the next Update, and only while this object is active.
	/// </summary>
	public class ActionHandler : MonoBehaviour
	{
		/// <summary>
		/// Set to keep animating while Time.timeScale is 0.
		/// </summary>
		public bool UseUnscaledTime;

		private List<Sequence> sequences = new List<Sequence>();

		public Sequence Delay(float seconds) { return Begin().Delay(seconds); }
		public Sequence MoveTo(GameObject go, Vector3 to, float time, EasingType easing) { return Begin().MoveTo(go, to, time, easing); }
		public Sequence MoveTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing) { return Begin().MoveTo(go, from, to, time, easing); }
		public Sequence FadeTo(GameObject go, float to, float time, EasingType easing) { return Begin().FadeTo(go, to, time, easing); }
		public Sequence FadeTo(GameObject go, float from, float to, float time, EasingType easing = EasingType.LINEAR) { return Begin().FadeTo(go, from, to, time, easing); }
		public Sequence ScaleTo(GameObject go, Vector3 to, float time, EasingType easing) { return Begin().ScaleTo(go, to, time, easing); }
		public Sequence ScaleTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing) { return Begin().ScaleTo(go, from, to, time, easing); }
		public Sequence JumpTo(GameObject go, Vector3 to, float height, float time, EasingType easing) { return Begin().JumpTo(go, to, height, time, easing); }
		public Sequence Enable(GameObject go) { return Begin().Enable(go); }
		public Sequence Disable(GameObject go) { return Begin().Disable(go); }
		public Sequence Func(GameObject go, Action<GameObject> onStart) { return Begin().Func(go, onStart); }
		public Sequence Func(GameObject go, Action<GameObject> onStart, Action<GameObject, float> onUpdate, float duration, EasingType easing) { return Begin().Func(go, onStart, onUpdate, duration, easing); }
		public Sequence RollNumber(int from, int to, Action<int> onValue, float duration, EasingType easing) { return Begin().RollNumber(from, to, onValue, duration, easing); }

		private Sequence Begin()
		{
			Sequence sequence = new Sequence();
			sequences.Add(sequence);
			return sequence;
		}

		/// <summary>
		/// Stops every sequence where it is; objects keep the values they have now.
		/// </summary>
		public void ClearActions()
		{
			foreach (Sequence sequence in sequences)
			{
				sequence.Finished = true;
			}
			sequences.Clear();
		}

		/// <summary>
		/// The number of sequences still running.
		/// </summary>
		public int GetCount()
		{
			return sequences.Count;
		}

		void Update()
		{
			float dt = UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
			// Callbacks may clear or start sequences; those started now run from the next frame.
			foreach (Sequence sequence in sequences.ToArray())
			{
				sequence.Run(dt);
			}
			sequences.RemoveAll(s => s.Finished);
		}

		static float Ease(EasingType easing, float t)
		{
			switch (easing)
			{
				case EasingType.SINE_IN: return 1 - Mathf.Cos(t * Mathf.PI * 0.5f);
				case EasingType.SINE_OUT: return Mathf.Sin(t * Mathf.PI * 0.5f);
				case EasingType.SINE_IN_OUT: return (1 - Mathf.Cos(t * Mathf.PI)) * 0.5f;
				case EasingType.EASE_OUT: return 1 - (1 - t) * (1 - t);
				case EasingType.BOUNCE_OUT:
					if (t < 1 / 2.75f) return 7.5625f * t * t;
					if (t < 2 / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
					if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
					t -= 2.625f / 2.75f;
					return 7.5625f * t * t + 0.984375f;
				default: return t;
			}
		}

		/// <summary>
		/// UI objects move by anchoredPosition3D, others by localPosition.
		/// </summary>
		static Vector3 GetPosition(GameObject go)
		{
			RectTransform rect = go.GetComponent<RectTransform>();
			return rect != null ? rect.anchoredPosition3D : go.transform.localPosition;
		}

		static void SetPosition(GameObject go, Vector3 position)
		{
			RectTransform rect = go.GetComponent<RectTransform>();
			if (rect != null) rect.anchoredPosition3D = position;
			else go.transform.localPosition = position;
		}

		/// <summary>
		/// Alpha goes through a CanvasGroup when the object has one, else through its Graphic.
		/// </summary>
		static float GetAlpha(GameObject go)
		{
			CanvasGroup group = go.GetComponent<CanvasGroup>();
			if (group != null) return group.alpha;
			Graphic graphic = go.GetComponent<Graphic>();
			return graphic != null ? graphic.color.a : 1;
		}

		static void SetAlpha(GameObject go, float alpha)
		{
			CanvasGroup group = go.GetComponent<CanvasGroup>();
			Graphic graphic = go.GetComponent<Graphic>();
			if (group != null)
			{
				group.alpha = alpha;
			}
			else if (graphic != null)
			{
				Color color = graphic.color;
				color.a = alpha;
				graphic.color = color;
			}
		}

		/// <summary>
		/// Steps run one after another; a step with no duration runs in the same frame as the one
		/// before it ends. Tweens without a start value take the object's value when they begin.
		/// </summary>
		public class Sequence
		{
			class Step
			{
				public float duration;
				public EasingType easing;
				public Action start;
				public Action<float> update;
			}

			List<Step> steps = new List<Step>();
			int index;
			float elapsed;
			bool started;

			internal bool Finished;

			Sequence Add(float duration, EasingType easing, Action start, Action<float> update)
			{
				steps.Add(new Step { duration = duration, easing = easing, start = start, update = update });
				return this;
			}

			public Sequence Delay(float seconds)
			{
				return Add(seconds, EasingType.LINEAR, null, null);
			}

			public Sequence MoveTo(GameObject go, Vector3 to, float time, EasingType easing)
			{
				Vector3 from = Vector3.zero;
				return Add(time, easing, () => from = GetPosition(go), t => SetPosition(go, Vector3.Lerp(from, to, t)));
			}

			public Sequence MoveTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing)
			{
				return Add(time, easing, null, t => SetPosition(go, Vector3.Lerp(from, to, t)));
			}

			public Sequence FadeTo(GameObject go, float to, float time, EasingType easing)
			{
				float from = 0;
				return Add(time, easing, () => from = GetAlpha(go), t => SetAlpha(go, Mathf.Lerp(from, to, t)));
			}

			public Sequence FadeTo(GameObject go, float from, float to, float time, EasingType easing = EasingType.LINEAR)
			{
				return Add(time, easing, null, t => SetAlpha(go, Mathf.Lerp(from, to, t)));
			}

			public Sequence ScaleTo(GameObject go, Vector3 to, float time, EasingType easing)
			{
				Vector3 from = Vector3.zero;
				return Add(time, easing, () => from = go.transform.localScale, t => go.transform.localScale = Vector3.Lerp(from, to, t));
			}

			public Sequence ScaleTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing)
			{
				return Add(time, easing, null, t => go.transform.localScale = Vector3.Lerp(from, to, t));
			}

			/// <summary>
			/// Moves like MoveTo along an arc that rises height above the straight line halfway.
			/// </summary>
			public Sequence JumpTo(GameObject go, Vector3 to, float height, float time, EasingType easing)
			{
				Vector3 from = Vector3.zero;
				return Add(time, easing, () => from = GetPosition(go),
					t => SetPosition(go, Vector3.Lerp(from, to, t) + Vector3.up * (height * 4 * t * (1 - t))));
			}

			public Sequence Enable(GameObject go)
			{
				return Add(0, EasingType.LINEAR, () => go.SetActive(true), null);
			}

			public Sequence Disable(GameObject go)
			{
				return Add(0, EasingType.LINEAR, () => go.SetActive(false), null);
			}

			public Sequence Func(GameObject go, Action<GameObject> onStart)
			{
				return Func(go, onStart, null, 0, EasingType.LINEAR);
			}

			/// <summary>
			/// onStart runs when the step begins, then onUpdate every frame with the eased 0..1 value,
			/// ending with 1. Either may be null.
			/// </summary>
			public Sequence Func(GameObject go, Action<GameObject> onStart, Action<GameObject, float> onUpdate, float duration, EasingType easing)
			{
				return Add(duration, easing,
					onStart == null ? null : (Action)(() => onStart(go)),
					onUpdate == null ? null : (Action<float>)(t => onUpdate(go, t)));
			}

			/// <summary>
			/// Counts from one whole number to another, calling onValue whenever the value changes.
			/// </summary>
			public Sequence RollNumber(int from, int to, Action<int> onValue, float duration, EasingType easing)
			{
				int last = int.MinValue;
				return Add(duration, easing, null, t =>
				{
					int value = Mathf.RoundToInt(Mathf.Lerp(from, to, t));
					if (value != last)
					{
						last = value;
						onValue(value);
					}
				});
			}

			internal void Run(float dt)
			{
				while (!Finished && index < steps.Count)
				{
					Step step = steps[index];
					if (!started)
					{
						started = true;
						elapsed = 0;
						if (step.start != null) step.start();
						if (Finished) return;
					}
					elapsed += dt;
					float t = step.duration > 0 ? Mathf.Clamp01(elapsed / step.duration) : 1;
					if (step.update != null) step.update(Ease(step.easing, t));
					if (t < 1) return;
					// Time left over from this step carries into the next one.
					dt = elapsed - step.duration;
					index++;
					started = false;
				}
				Finished = true;
			}
		}
	}
}
