/*
 * Returns a random point inside an axis-aligned rectangle of the given size, centred on the
 * object's x and y; for example, position (2,0) and size (4,2) give x from 0 to 4 and y from -1 to
 * 1.
 */
using UnityEngine;

public class RandomPointInSquare : MonoBehaviour
{
    public Vector2 size;

    public Vector2 GetRandomPoint()
    {
        Vector2 randomPoint;
        Vector2 halfSize = size / 2;

        randomPoint.x = Random.Range(transform.position.x - halfSize.x, transform.position.x + halfSize.x);
        randomPoint.y = Random.Range(transform.position.y - halfSize.y, transform.position.y + halfSize.y);

        return randomPoint;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(transform.position, size);
    }
}
