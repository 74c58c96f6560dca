using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-ins' scene and simulation are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets a new scene, built and started as the program builds it.
public abstract class SceneTest
{
    protected readonly Scene scene;

    protected SceneTest()
    {
        foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            UnityEngine.Object.Destroy(transform.gameObject);
        }
        scene = new Scene();
    }

    protected static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
