/*
 * Turns the local player's touches, keys or gamepad into steering and boost commands on the
 * ArcadeCarController on the same object. UpdateInput rebuilds a per-frame list of MyInput entries
 * and lights the on-screen and tutorial buttons. Update then maps that list onto steeringInput and
 * StartBoost. Update also changes controlType for remote cars, switching them to AI while their
 * MultiplayerCar reports offline and back to startingControlType once it is online again. Start
 * must run first, because it caches the components, reads the swap-buttons setting and records
 * startingControlType for later restores.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class CarInputController : MonoBehaviour
{
    public enum InputType
    {
        None,
        Left,
        Right,
        Boost
    }

    /// <summary>
    /// One raw press for a frame: which action it is, plus whether the press began or ended in that
    /// frame.
    /// </summary>
    public class MyInput
    {
        public InputType inputType;
        public bool keyDown;
        public bool keyUp;

        public MyInput(InputType type, bool down, bool up)
        {
            inputType = type;
            keyDown = down;
            keyUp = up;
        }
    }

    public KeyCode throttle;
    public KeyCode keyLeft;
    public KeyCode keyRight;
    public KeyCode boostKey;

    /// <summary>
    /// The active scheme; Update changes it at runtime, so it can differ from the inspector value.
    /// </summary>
    public ControlType controlType;
    [System.NonSerialized]
    public ControlType startingControlType;

    public AnimationCurve AISteeringCurve;
    [Range(0f, 1f)]
    public float SplineDirectionScalar;
    [Range(0f, 1f)]
    public float AIBoostThreshold = 0.5f;
    [Range(0, 50)]
    public int MinSplineOffset = 7;
    [Range(0, 50)]
    public int MaxSplineOffset = 25;
    [Range(0f, 1f)]
    public float difficulty = 0.4f;
    /// <summary>
    /// Uses two separate System.Random instances, so x is an integer from -6 to 5 and z one from 0
    /// to 5.
    /// </summary>
    Vector3 splinePositionOffset = new Vector3(new System.Random().Next(-6, 6), 0, new System.Random().Next(0, 6));
    float botDifficultyModifier = 25;
    public float minOffsetModifier = 0.8f;
    public float maxOffsetModifier = 1.5f;
    public float velocityMagnitudeModifier = 1f;
    bool useBoostPoints;
    float botBoostTimer;
    /// <summary>
    /// Read once in Start; when true, the steering zone is above buttonBorder instead of below it.
    /// </summary>
    bool isSwappedButtons;

    ArcadeCarController carController;

    float steeringTo;
    float steering;
    float steeringReaction;
    float steeringSpeed = 50;

    public MultiplayerCar multiplayerCar;

    /// <summary>
    /// Rebuilt from scratch by every UpdateInput call, so entries never carry over between frames.
    /// </summary>
    List<MyInput> input = new List<MyInput>(8);

    float boostActivateTimer;
    bool touchLeft;
    bool touchRight;
    bool touchBoost;
    float steeringLerp;

    /// <summary>
    /// Subscribes to Race.OnResetGame; OnDestroy removes the handler so a destroyed car is not
    /// called on reset.
    /// </summary>
    void Start()
    {
        carController = GetComponent<ArcadeCarController>();
        multiplayerCar = GetComponent<MultiplayerCar>();
        isSwappedButtons = SettingsManager.GetString("swapButtons") == "On";
        startingControlType = controlType;
        Race.OnResetGame += Reset;
    }

    private void OnDestroy()
    {
        Race.OnResetGame -= Reset;
    }

    /// <summary>
    /// Only player cars get their scheme back, so a car that Update switched to Gamepad returns to
    /// its starting scheme on a game reset.
    /// </summary>
    public void Reset()
    {
        if(carController.IsPlayer())
        {
            controlType = startingControlType;
        }
    }

    /// <summary>
    /// Fills input and sets four flags for the UI. left and right mark steering presses, and
    /// leftButton and rightButton mark which half holds a boost press. With touch, more than one
    /// entry of the same kind can appear in one frame.
    /// </summary>
    public void UpdateInput()
    {
        input.Clear();
        bool left = false;
        bool right = false;
        bool leftButton = false;
        bool rightButton = false;

        if (controlType == ControlType.Touch && Input.touchCount > 0)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.touches[i];

                // Touches over a UI element, or touches that are ending, add no input in this
                // frame.
                if (EventSystem.current.IsPointerOverGameObject(touch.fingerId) || touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                {
                    continue;
                }

                bool down = touch.phase == TouchPhase.Began;
                bool up = touch.phase == TouchPhase.Ended;

                // The steering zone is the strip below buttonBorder, or above it when buttons are
                // swapped. A touch outside it counts as boost.
                bool lowerScreen = isSwappedButtons ? touch.position.y >= UI.Instance.buttonBorder : touch.position.y <= UI.Instance.buttonBorder;

                if (lowerScreen)
                {
                    // The screen halves split at Screen.width / 2. On a 1080-wide screen, x =
                    // 539.9 steers left and x = 540 steers right.
                    if (touch.position.x < Screen.width / 2f)
                    {
                        input.Add(new MyInput(InputType.Left, down, up));
                        left = true;
                    }

                    if (touch.position.x >= Screen.width / 2f)
                    {
                        input.Add(new MyInput(InputType.Right, down, up));
                        right = true;
                    }
                }
                else
                {
                    input.Add(new MyInput(InputType.Boost, down, up));
                    if (touch.position.x < Screen.width / 2f)
                    {
                        leftButton = true;
                    }
                    else
                    {
                        rightButton = true;
                    }
                }
            }
        }
        else if (controlType == ControlType.Keyboard)
        {
            // Steering is added on every frame the key is held and on the frame it is released.
            if (Input.GetKey(keyLeft) || Input.GetKeyUp(keyLeft))
            {
                bool down = Input.GetKeyDown(keyLeft);
                bool up = Input.GetKeyUp(keyLeft);
                input.Add(new MyInput(InputType.Left, down, up));
                left = true;
            }

            if (Input.GetKey(keyRight) || Input.GetKeyUp(keyRight))
            {
                bool down = Input.GetKeyDown(keyRight);
                bool up = Input.GetKeyUp(keyRight);
                input.Add(new MyInput(InputType.Right, down, up));
                right = true;
            }

            // Boost is added only on the press frame and the release frame, not while held. It
            // lights both boost buttons.
            if (Input.GetKeyDown(boostKey) || Input.GetKeyUp(boostKey))
            {
                bool down = Input.GetKeyDown(boostKey);
                bool up = Input.GetKeyUp(boostKey);
                input.Add(new MyInput(InputType.Boost, down, up));
                leftButton = true;
                rightButton = true;
            }
        }

        // Only the player's car drives the on-screen buttons and the tutorial, so AI and remote
        // cars do not light them.
        if(carController.IsPlayer())
        {
            UI.Instance.SetButtons(left, right, leftButton, rightButton);
            TutorialController.Instance.UpdateInput(left, right, leftButton, rightButton);
        }
    }

    /// <summary>
    /// Runs every frame. It handles the online fallback first, then leaves early for a paused game
    /// or a non-local car, so only the local car reads hardware input.
    /// </summary>
    void Update()
    {
        // For a remote car, a lost connection hands control to AI. When data arrives again,
        // IsOnline turns true and the car returns to its starting scheme.
        if (!carController.IsLocal())
        {
            if (!multiplayerCar.IsOnline)
            {
                if(controlType != ControlType.AI)
                {
                    Debug.Log("Car offline, set to AI from " + controlType);
                    controlType = ControlType.AI;
                }
            }
            else
            {
                if (controlType != startingControlType)
                {
                    Debug.Log("Revert control type back to " + startingControlType);
                    controlType = startingControlType;
                }
            }
        }

        if(PauseMenu.IsOpen() || !carController.IsLocal())
        {
            return;
        }

        // Any press of joystick button 0 switches to Gamepad for good. The gamepad block below
        // runs in the same frame, so that press also starts a boost.
        if (Input.GetKeyDown(KeyCode.Joystick1Button0))
        {
            controlType = ControlType.Gamepad;
        }

        if (controlType == ControlType.Touch
            || controlType == ControlType.Keyboard)
        {
            // Steering is zeroed each frame, so releasing every steering input straightens the
            // car.
            carController.steeringInput = 0;

            UpdateInput();

            int inputCount = input.Count;
            for (int i = 0; i < inputCount; i++)
            {
                // The first steering entry in the list wins, because a later one only applies
                // while steering is still near zero. With both keys held, Left is added first, so
                // steering becomes -1.
                if (input[i].inputType == InputType.Left && Mathf.Abs(carController.steeringInput) < 0.1f)
                {
                    carController.steeringInput = -1;
                }

                if (input[i].inputType == InputType.Right && Mathf.Abs(carController.steeringInput) < 0.1f)
                {
                    carController.steeringInput = 1;
                }

                bool boostable = true;

                // Boost is blocked until the race reaches STARTED. Outside a race, the menu
                // tutorial allows it only when closed or on the TUTORIAL_JUMP step.
                if (Race.Instance != null && Race.Instance.RaceState < Race.State.STARTED)
                {
                    boostable = false;
                }
                else if(MenuTutorialController.Instance != null)
                {
                    boostable = !MenuTutorialController.Instance.isOpen || MenuTutorialController.currentID == "TUTORIAL_JUMP";
                }

                if (boostable)
                {
                    // Touch adds a Boost entry on every frame a finger stays in the boost zone, so
                    // StartBoost is called each of those frames.
                    if (input[i].inputType == InputType.Boost)
                    {
                        carController.StartBoost();
                    }
                }
            }
        }

        if(controlType == ControlType.Gamepad)
        {
            carController.steeringInput = 0;
            // The gamepad gives analog steering in [-1, 1], unlike the fixed -1/0/1 of touch and
            // keyboard.
            carController.steeringInput = Input.GetAxis("Horizontal");

            if(Input.GetKeyDown(KeyCode.Joystick1Button0))
            {
                carController.StartBoost();
            }
        }
    }
}
