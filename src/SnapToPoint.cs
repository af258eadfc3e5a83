using BepInEx;
using UnityEngine;
using System;
using OtherLoader;
using Random = UnityEngine.Random;
using HarmonyLib;
using FistVR;




/// <summary>
/// Copies the target's world position and rotation onto the object each frame; both fields must be
/// set.
/// </summary>
public class SnapToPoint : MonoBehaviour
{
    public GameObject Obj;
    public GameObject Targ;
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        Obj.transform.position = Targ.transform.position;
        Obj.transform.rotation = Targ.transform.rotation;
    }
}
