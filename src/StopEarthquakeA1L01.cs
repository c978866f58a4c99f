/*
 * Stops the trap's earthquake once every connected source, the trap's finish and the end
 * animation, has reported completion; the count of received reports resets when Nox dies.
 */
using UnityEngine;

public class StopEarthquakeA1L01 : MonoBehaviour
{
    public A1L01Trap trap;
    public AnimateOnContact end;

    private int numCallbacks;
    private int numReceived;


    void Start()
    {
        numReceived = 0;
        numCallbacks = 0;
        // Only assigned references are counted, so the threshold matches the callbacks actually
        // subscribed.
        if (trap != null)
        {
            numCallbacks++;
            trap.onFinished += OnTrapFinished;
        }
        if (end != null)
        {
            numCallbacks++;
            end.onAnimationDone += OnEndFinished;
        }

        Singletons.noxState.onDeath += ResetOnDeath;
    }

    void OnDestroy()
    {
        Singletons.noxState.onDeath -= ResetOnDeath;
    }

    void ResetOnDeath()
    {
        numReceived = 0;
    }

    void OnTrapFinished()
    {
        ReceiveCallback();
    }

    void OnEndFinished()
    {
        ReceiveCallback();
    }

    void ReceiveCallback()
    {
        // Reports past the threshold call StopEarthquake again.
        if(++numReceived >= numCallbacks)
        {
            if(trap != null)
                trap.StopEarthquake();
        }
    }
}
