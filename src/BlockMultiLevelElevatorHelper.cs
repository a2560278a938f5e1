/*
 * Holds a selected floor number on a Unity game object.
 */
using XMLData.Parsers;
using UnityEngine.Scripting;
using UnityEngine;

public class BlockMultiLevelElevatorHelper : MonoBehaviour
{ 
    public int selectedFloor;
}
