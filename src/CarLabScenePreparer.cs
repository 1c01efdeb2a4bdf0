/*
 * Sets up a test scene with one joystick-driven car. It caps the frame rate at 60, restores full
 * audio and fades the mixer to the target snapshot over 0.4 seconds. It then registers the car
 * with SceneSetup, gives it a JoystickController and initialises the camera follow and the scene
 * managers.
 */
using UnityEngine;
using UnityEngine.Audio;

public class CarLabScenePreparer : MonoBehaviour
{
    public MovableJoystick Joystick;
    public CarScript CarToControl;
    public FollowObject CameraFollow;
    public AudioMixer MainMixer;
    public AudioMixerSnapshot TargetMixerSnapshot;

    void Start ()
    {
        Application.targetFrameRate = 60;
        GameManager.GlobalCarAudioVolumeAdjustment = 1;
        AudioListener.volume = 1;

        MainMixer.TransitionToSnapshots(new[] { TargetMixerSnapshot }, new float[] { 1 }, 0.4f);

        var sceneSetup = FindObjectOfType<SceneSetup>();
        sceneSetup.PlayerCar = CarToControl;

        var controller = CarToControl.gameObject.AddComponent<JoystickController>();
        controller.Joystick = Joystick;
        controller.Camera = Camera.main;
        CarToControl.CarController = controller;

        CameraFollow.Init(playerExperienceLevelZeroToOne: 0.5f);

        FindObjectOfType<MonitorNearestCars>().Init();
        FindObjectOfType<OptimisationManager>().Init();
    }
}
