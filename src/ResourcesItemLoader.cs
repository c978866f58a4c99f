/*
 * Wraps one Resources path and caches the loaded object. It loads either synchronously or through
 * a single shared coroutine, whose result goes to every callback that was waiting.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;

//用于异步加载asset文件
public class ResourcesItemLoader : ScriptableObject
 {
    public string resourcesPath;
    UnityEngine.Object cachedObj;
    private Action<UnityEngine.Object> onLoaded;
    Coroutine coroutine;

    private void OnDestroy()
    {
        resourcesPath = null;
        onLoaded = null;
        cachedObj = null;

        // Stops a load that is still in flight, so StartAsyncLoad does not resume after this
        // object is destroyed.
        if(coroutine != null)
        {
            CoroutineProxy.Instance.StopCoroutine(coroutine);
        }
    }

    /// <summary>
    /// 加载ScriptObject
    /// </summary>
    public UnityEngine.Object Load()
    {
        // Unity's equality treats a destroyed object as null, so a cached asset that has been
        // destroyed is loaded again.
        if (cachedObj == null)
        {
            cachedObj = Resources.Load(resourcesPath);
        }
        return cachedObj;
    }

    /// <summary>
    /// 异步加载function
    /// </summary>
    /// <param name="onLoaded"></param>
    public void LoadAsync(Action<UnityEngine.Object> onLoaded)
    {
        //判断是否加载过
        if (cachedObj != null)
        {
            onLoaded(cachedObj);
            return;
        }
        //添加到加载回调function
        this.onLoaded += onLoaded;
        // Only the first pending request starts the coroutine. Later callers join the multicast
        // onLoaded and are all called when that one load finishes.
        if(coroutine == null)
        {
            coroutine = CoroutineProxy.Instance.StartCoroutine(StartAsyncLoad());
        }
    }

    /// <summary>
    /// 开始异步加载
    /// </summary>
    IEnumerator StartAsyncLoad()
    {
        ResourceRequest request = Resources.LoadAsync(resourcesPath);
        yield return request;

        cachedObj = request.asset;
        onLoaded(cachedObj);
        // Clearing the callbacks and the coroutine handle lets a later uncached LoadAsync start a
        // new load instead of calling old listeners again.
        onLoaded = null;
        coroutine = null;
    }
}
