/*
 * Holds one car type's tunable data for CarScript: the four wheel colliders and meshes, body
 * physics constants, engine torque and gearing, drive layout, wheel friction figures and
 * fake-suspension settings. CarScript reads it in Start and ReapplyParams to build its components
 * and thrust tables.
 */
using UnityEngine;

public class CarTypeConfig : MonoBehaviour {

    // Rig
    public WheelCollider WheelFL;
    public WheelCollider WheelFR;
    public WheelCollider WheelBL;
    public WheelCollider WheelBR;
    public Transform BodyMeshesContainer; // Make children invisible if the car's spinning too fast; otherwise they look wonky
    public MeshFilter DeformableMesh;

    // Global physics
    public Vector3 CentreOfMass = new Vector3(0, 0.62f, 0.15f);
    public float AirResistance = 0.5f;
    public float DownForcePerUnitSpeed = 85;
    public float LevelFlyingTorquePerUnitSpeed = 10;

    // Engine
    public int MinRPM = 1500;
    public int MaxRPM = 7500;
    /// <summary>
    /// CarScript's GearProportionOffsets allows at most five gears, and its gear selection needs at
    /// least two.
    /// </summary>
    public float[] GearRatios = new float[] { 3f, 1.8f, 1.3f, 1, 0.7f };
    public float FinalGearRatio = 3f;
    public float EngineTorqueScale = 5000;
    public float EngineTorqueExponent = 2.5f;

    public DriveType DriveType = DriveType.FrontWheelDrive;

    // Wheel
    public float MaxSteerAngle = 30;
    public float WheelRadius = 0.35f;
    public float WheelLateralFrictionForcePerUnitSpeed = 1800;
    public float WheelStandstillFrictionForce = 400;
    public float WheelMaxLateralFrictionForce = 13000;
    public float WheelAntiRollProportion = 0.6f;

    // Outdated suspension & friction physics
    public bool EnableFakeSuspension = true;
    public float FakeSuspensionStiffness = 0.5f;
}
