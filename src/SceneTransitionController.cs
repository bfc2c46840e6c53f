/*
 * Overlay that stays loaded across scenes and hides scene changes by fading a CanvasGroup over 0.2
 * seconds. SceneTransitionIn turns the canvas and camera on, fades from clear to opaque, then
 * calls back. SceneTransitionOut fades from opaque to clear, turns everything off again, then
 * calls back.
 */
using UnityEngine;
using VallaNex;

public class SceneTransitionController : MonoBehaviour {
		public static SceneTransitionController Instance;
		public CanvasGroup sceneTransition;
		/// <summary>
		/// This field hides Behaviour.enabled; setting it does not enable or disable the component.
		/// </summary>
		public bool enabled = false;
		private ActionHandler actionHandler;
		private Canvas canvas;
		private Camera camera;
		private float sceneTransitionLength = 0.2f;
		
		void Awake() {
				Instance = this;
				actionHandler = GetComponent<ActionHandler>();
				canvas = GetComponentInChildren<Canvas>();
				camera = GetComponent<Camera>();
				DontDestroyOnLoad(gameObject);
		}
		
		public void SceneTransitionIn(System.Action callBack) {
				// Earlier actions are cleared and alpha is set explicitly, so the fade starts from
				// a known value even if an opposite transition was still running.
				actionHandler.ClearActions();
				enabled = true;
				canvas.enabled = true;
				camera.enabled = true;
				sceneTransition.gameObject.SetActive(true);
				sceneTransition.alpha = 0;
				actionHandler.FadeTo(sceneTransition.gameObject, 1, sceneTransitionLength, Easing.EasingType.LINEAR)
						.Func(gameObject, (GameObject go) => {
						if(callBack!=null)
								callBack();
						});
		}
		public void SceneTransitionOut(System.Action callBack = null) {
				actionHandler.ClearActions();
				enabled = true;
				canvas.enabled = true;
				camera.enabled = true;
				sceneTransition.gameObject.SetActive(true);
				sceneTransition.alpha = 1;
				actionHandler.FadeTo(sceneTransition.gameObject, 0, sceneTransitionLength, Easing.EasingType.LINEAR)
						.Func(gameObject, (GameObject go) => {
						sceneTransition.gameObject.SetActive(false);
						enabled = false;
						canvas.enabled = false;
						camera.enabled = false;
						
						if(callBack!=null)
								callBack();
						});
		}
}
