/*
 * Plain data holders with public fields and no behavior: a 2D collision paired with its collider,
 * a collider tagged with control and spawn modes, a time and a layer, and an operation paired with
 * a callback taking zero to four generic arguments.
 */
using UnityEngine;
using System;
using UnityEngine.UI;


public class CollisionData
{
	public Collision2D collision;
	public Collider2D collider;
}

public class BloxCollision
{
	public Collider2D collider;
	public BloxControlMode control;
	public BloxSpawnMode spawn;
	public float time;
	public int layer;
}

public class OperationAndCallback
{
	public UnhandledOperation operation;
	public System.Action callback;
}
public class OperationAndCallback<Arg0>
{
	public UnhandledOperation operation;
	public Action<Arg0> callback;
}
public class OperationAndCallback<Arg0, Arg1>
{
	public UnhandledOperation operation;
	public Action<Arg0, Arg1> callback;
}
public class OperationAndCallback<Arg0, Arg1, Arg2>
{
	public UnhandledOperation operation;
	public Action<Arg0, Arg1, Arg2> callback;
}
public class OperationAndCallback<Arg0, Arg1, Arg2, Arg3>
{
	public UnhandledOperation operation;
	public Action<Arg0, Arg1, Arg2, Arg3> callback;
}
