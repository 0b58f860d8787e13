using UnityEngine;

namespace CtrlV;

/// <summary>
/// Sits on the copied visuals beside the copied animator, so the events that the player's animation
/// sends have a receiver on the copy, and keeps the body the copy hangs on.
/// </summary>
public class CvAnimEvents : MonoBehaviour
{
	public CvBody body;
}
