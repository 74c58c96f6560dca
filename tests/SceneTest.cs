using System;
using System.IO;
using agx;
using AGXUnity.Model;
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

    // Plays the physics: lowers the first vertices of a terrain by 8 m.
    protected static void Lower(DeformableTerrain terrain, int vertices)
    {
        for (int i = 0; i < vertices; i++)
        {
            Vec2i vertex = new Vec2i(i / 33, i % 33);
            terrain.Native.setHeight(vertex, terrain.Native.getHeight(vertex) - 8);
        }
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
