/*
 * Reports whether the local player is looking straight at a named object. It casts a ray through
 * the center of the player's camera view and compares the first hit's transform name.
 */
using UnityEngine;

public class ElevatorCallButton : MonoBehaviour
{
  public Collider otherCollider;

  public GameObject playerGameObject;

  public Camera _playerCam;

  public static bool isRaycastOnCallButton;

  public bool PlayerIsFocusing = false;

  public bool showDebugLog = false;

  /// <summary>
  /// Disabling the component destroys it, so it cannot be enabled again.
  /// </summary>
  private void OnDisable()
  {
    UnityEngine.Object.Destroy(this);
  }

  public void DebugMsg(string msg)
  {
    if (showDebugLog)
    {
      Debug.Log(msg);
    }
  }

  /// <summary>
  /// Each call fetches the player's collider and child camera again into the public fields, and
  /// returns false if either is missing. The ray has no distance limit and only the nearest hit
  /// counts, so anything in front of the target blocks it.
  /// </summary>
  public bool CheckForRay(string hitTargetName)
  {
    EntityAlive player = GameManager.Instance.World.GetLocalPlayer();
    Transform entityTransform = player.transform;
    if (entityTransform == null)
      DebugMsg("entityTransform is null");

    GameObject entityGameObject = entityTransform.gameObject;
    if (entityGameObject == null)
      DebugMsg("entityGameObject null");

    Collider entityCollider = entityGameObject.GetComponent<Collider>();
    otherCollider = entityCollider;
    playerGameObject = entityCollider.gameObject;
    _playerCam = entityCollider.transform.GetComponentInChildren<Camera>();
    if (_playerCam == null)
    {
      DebugMsg("_playerCam was null");
      return false;
    }

    if (otherCollider == null)
    {
      DebugMsg("otherCollider was null");
      return false;
    }
    Ray ray = _playerCam.ViewportPointToRay(new Vector3(0.5F, 0.5F, 0));
    RaycastHit hit;
    // A ray that hits nothing counts as not looking at the button.
    PlayerIsFocusing = false;
    if (Physics.Raycast(ray, out hit))
    {
      DebugMsg("Player is looking at " + hit.transform.name);
      if (hit.transform.name == hitTargetName)
      {
        PlayerIsFocusing = true;
      }
      else PlayerIsFocusing = false;
    }
    return PlayerIsFocusing;
  }
}
