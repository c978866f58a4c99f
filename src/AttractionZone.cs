/*
 * Forwards this object's 2D trigger enter and exit events to any attached handlers and does
 * nothing if there are none.
 */
using System;
using UnityEngine;

public class AttractionZone : MonoBehaviour
{
    public Action<Collider2D> onTriggerEnter;
    public Action<Collider2D> onTriggerExit;


    void OnTriggerEnter2D(Collider2D other)
    {
        if (onTriggerEnter != null)
            onTriggerEnter(other);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (onTriggerExit != null)
            onTriggerExit(other);
    }
}
