/*
 * Records, in Awake, the device's unique identifier and whether an XR device is active, and
 * exposes them with a serialized school value.
 */
using UnityEngine;
using UnityEngine.XR;

public class DeviceIdentifier : MonoBehaviour
{
    [SerializeField] private string deviceId;
    [SerializeField] private string deviceType;
    [SerializeField] private string school;

    public string UserDeviceId => deviceId;
    public string UserDeviceType => deviceType;
    public string School => school;

    void Awake()
    {
        deviceId = SystemInfo.deviceUniqueIdentifier;
        // This is read once, so "vr" reflects only whether XR was active at Awake.
        deviceType = XRSettings.isDeviceActive ? "vr" : "pc";
    }
}
