using UnityEngine;

public class Bezier2DTestFollowPath : MonoBehaviour 
{
	public float speed;
	public BezierPath2D path;

	private float currentDistance;
	
	// Update is called once per frame
	void Update () 
	{
		// lets make it follow Bezier path!
		currentDistance += speed;

		// GetPositionAtLength clamps on open paths and wraps on closed ones.
		transform.position = path.GetPositionAtLength(currentDistance);
	}
}
