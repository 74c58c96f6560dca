/*
 * Checks the terrain manager against the stubbed scene, where terrain 1 spans x 0 to 32, terrain 2
 * spans x 32 to 64, and the chassis box sits over terrain 2. The tests cover registration with
 * copies of start heights, heightmap reads and writes, per-step reports of modified vertices,
 * resets refused under the vehicle, byte encodings, cloning, and save and load. Each theory on
 * parallel runs the same checks through both paths that Paths selects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGXUnity;
using TellaDor.Services;
using UnityEngine;
using VehicleDynamics;
using Xunit;

public class DeformableTerrainManagerTests : SceneTest
{
    DeformableTerrainManager Manager => scene.Manager;

    /// <summary>
    /// Sets the instance flag and the static flag to one value, so instance calls and static
    /// conversions take the same path.
    /// </summary>
    DeformableTerrainManager Paths(bool parallel)
    {
        Manager.isParallel = parallel;
        DeformableTerrainManager.isParallelStatic = parallel;
        return Manager;
    }

    [Fact]
    public void Initialize_RegistersEachDescriptorsTerrainsWithACopyOfItsHeights()
    {
        Assert.Equal(new[] { 1, 2 }, Manager.Terrains.Keys.OrderBy(id => id));
        Assert.Same(scene.Terrain2, Manager.DeformableTerrains[2]);
        Assert.Same(scene.Terrain2.GetComponent<Terrain>(), Manager.Terrains[2]);
        Assert.Equal(Manager.GetTerrainHeights(2), Manager.InitialHeights[2]);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void WholeHeightmap_IsWrittenAndRead_AndOnlyChangedCellsDifferFromInitialize(bool parallel)
    {
        float[,] heights = Manager.GetTerrainHeights(1);
        heights[3, 4] = 0.25f;
        heights[10, 2] = 0.75f;
        Manager.SetTerrainHeights(1, heights);

        Assert.Equal(heights, Manager.GetTerrainHeights(1));
        // Every cell starts at 0.5, so only the two cells set here differ from the copy taken at
        // initialization, reported as (first index, second index, height).
        Assert.Equal(new[] { (3, 4, 0.25f), (10, 2, 0.75f) }, Paths(parallel).ModifiedVerticesSinceConnection(1).OrderBy(v => v.x));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ReceivedVertices_AreLoweredBy20OverSizeY(bool parallel)
    {
        // Each received height loses 20 / 40 = 0.5, with 40 the terrain's size.y: 0.75 becomes
        // 0.25 and 1 becomes 0.5, while the untouched cell [4, 3] keeps 0.5.
        Paths(parallel).SetTerrainHeights(1, new List<(int x, int y, float height)> { (3, 4, 0.75f), (5, 6, 1f) });

        float[,] heights = Manager.GetTerrainHeights(1);
        Assert.Equal((0.25f, 0.5f, 0.5f), (heights[3, 4], heights[5, 6], heights[4, 3]));
    }

    [Fact]
    public void ResetDeformableTerrain_PutsItBack_OnlyWhileTheVehicleIsOffIt()
    {
        List<int> resets = new();
        Manager.OnTerrainReset += resets.Add;
        // Stepping writes both terrains' drops back to their Unity heightmaps; the chassis at x 48
        // is over terrain 2 only.
        Scene.Lower(scene.Terrain1, 40);
        Scene.Lower(scene.Terrain2, 40);
        Simulation.Instance.DoStep();

        Manager.ResetDeformableTerrainHeights(1);
        string refused = Output(() => Manager.ResetDeformableTerrainHeights(2));

        Assert.Equal(new[] { 1 }, resets);
        // Native vertex (0, 0) starts at 0.5 * 40 + 20 = 40, is lowered to 32, and is back at 40
        // after the reset.
        Assert.Equal(40, scene.Terrain1.Native.getHeight(new agx.Vec2i(0, 0)));
        Assert.Equal(Manager.InitialHeights[1], Manager.GetTerrainHeights(1));
        Assert.NotEqual(Manager.InitialHeights[2], Manager.GetTerrainHeights(2));
        LocalizationService texts = new LocalizationService();
        // The refusal shows as the GUI service's log line, with title and message joined by a
        // colon.
        Assert.Contains($"{texts.Get("Locution_2442")}: {texts.Get("Locution_2443")}", refused);
    }

    [Fact]
    public void OnlyTheVehiclesBoxCollidersOnLayerP_UserVehicle_RefuseAReset()
    {
        GameObject bucket = new GameObject();
        bucket.transform.parent = scene.Vehicle.transform;
        // At x 16 the bucket is over terrain 1, but it starts on the default layer 0, so the first
        // reset goes through.
        bucket.transform.position = new Vector3(16, 22, 16);
        bucket.AddComponent<BoxCollider>();
        scene.VehicleService.MainVehicle = new Vehicle { Model3D = scene.Vehicle };
        List<int> resets = new();
        Manager.OnTerrainReset += resets.Add;

        Manager.ResetDeformableTerrainHeights(1);
        bucket.layer = LayerMask.NameToLayer("P_UserVehicle");
        // Setting the main vehicle again raises the vehicle-ready callbacks, and then the bucket
        // on P_UserVehicle blocks the second reset.
        scene.VehicleService.MainVehicle = scene.VehicleService.MainVehicle;
        Manager.ResetDeformableTerrainHeights(1);

        Assert.Equal(new[] { 1 }, resets);
    }

    [Fact]
    public void ResetAllDeformableTerrains_IsRefusedWhileTheVehicleIsOverAny()
    {
        List<int> resets = new();
        Manager.OnTerrainReset += resets.Add;
        Scene.Lower(scene.Terrain2, 40);
        Simulation.Instance.DoStep();

        string refused = Output(Manager.ResetAllDeformableTerrainHeights);
        // At x 100 the chassis is past both terrains, which end at x 64.
        scene.Vehicle.GetComponentInChildren<BoxCollider>().transform.position = new Vector3(100, 22, 16);
        Manager.ResetAllDeformableTerrainHeights();

        // Only the second call resets, and a reset of all terrains is reported with id -1.
        Assert.Equal(new[] { -1 }, resets);
        Assert.Equal(Manager.InitialHeights[2], Manager.GetTerrainHeights(2));
        LocalizationService texts = new LocalizationService();
        Assert.Contains($"{texts.Get("Locution_2444")}: {texts.Get("Locution_2445")}", refused);
    }

    [Fact]
    public void ResetTerrainHeights_WritesBackTheCopyTakenInInitialize()
    {
        Manager.SetTerrainHeights(1, new float[33, 33]);
        Manager.ResetTerrainHeights(1);

        Assert.Equal(Manager.InitialHeights[1], Manager.GetTerrainHeights(1));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void EachStep_ReportsTerrainsWithMoreThan30ModifiedVertices_UntilUnsubscribed(bool parallel)
    {
        List<(int, int)> reports = new();
        Action<int, List<(int x, int y, float height)>> handler = (id, vertices) => reports.Add((id, vertices.Count));
        Paths(parallel).SubscribeToTerrainUpdates(handler, id => { });
        // 31 vertices on terrain 1 are reported and 30 on terrain 2 are not; after unsubscribing,
        // terrain 1's next 31 go unreported.
        Scene.Lower(scene.Terrain1, 31);
        Scene.Lower(scene.Terrain2, 30);
        Simulation.Instance.DoStep();
        Manager.UnsubscribeFromTerrainUpdates(handler, id => { });
        Scene.Lower(scene.Terrain1, 31);
        Simulation.Instance.DoStep();

        Assert.Equal(new[] { (1, 31) }, reports);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void GetModifiedVertices_GivesTheLastStepsNativeHeightsAsUnityHeights(bool parallel)
    {
        // Lower sets vertex i at native (i / 33, i % 33), so the 31 vertices are (0, 0) to (0,
        // 30), each at 40 - 8 = 32, which reads back as (32 - 20) / 40 = 0.3.
        Scene.Lower(scene.Terrain1, 31);
        Simulation.Instance.DoStep();

        List<(int x, int y, float height)> vertices = Paths(parallel).GetModifiedVertices(1);

        Assert.Equal(31, vertices.Count);
        Assert.Contains((0, 30, (40f - 8 - 20) / 40), vertices);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SetModifiedVertices_WritesEachVertexAtItsMirroredCell(bool parallel)
    {
        // Native (0, 10) lands at heights[32 - 10, 32 - 0] = [22, 32] and (5, 7) at [25, 27]; [10,
        // 0], where an unmirrored write would go, keeps 0.5.
        Paths(parallel).SetModifiedVertices(1, DeformableTerrainManager.CompressModifiedVertices(new() { (0, 10, 0.1f), (5, 7, 0.9f) }));

        float[,] heights = Manager.GetTerrainHeights(1);
        Assert.Equal((0.1f, 0.9f, 0.5f), (heights[22, 32], heights[25, 27], heights[10, 0]));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void CompressedVertices_DecompressToTheSame_AndAPartialRecordIsDropped(bool parallel)
    {
        Paths(parallel);
        List<(int x, int y, float height)> vertices = new() { (1, 2, 0.5f), (-3, 400, 7.25f) };

        Assert.Equal(vertices, DeformableTerrainManager.DecompressModifiedVertices(DeformableTerrainManager.CompressModifiedVertices(vertices)));
        // Negative and large values survive a round trip; cut to 17 bytes, the byte form keeps the
        // first record, and the incomplete second record is dropped.
        Assert.Equal(vertices.Take(1), DeformableTerrainManager.ConvertToVerticesList(DeformableTerrainManager.ConvertToByteArray(vertices)[..17]));
    }

    [Fact]
    public void CloneTerrainStatus_GivesTheTargetTheSourcesStep()
    {
        Scene.Lower(scene.Terrain1, 40);
        Simulation.Instance.DoStep();

        Manager.CloneTerrainStatus(1, 2);

        Assert.Equal(Manager.GetTerrainHeights(1), Manager.GetTerrainHeights(2));
        Assert.NotEqual(Manager.InitialHeights[2], Manager.GetTerrainHeights(2));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SavedTerrain1_LoadsBackAsSaved_AndAMissingFileLoadsNothing(bool compressed)
    {
        Action<string> save = compressed ? Manager.SaveTerrainStateCompress : Manager.SaveTerrainStateBinary;
        Action<string> load = compressed ? Manager.LoadTerrainStateDecompress : Manager.LoadTerrainStateBinary;
        string path = Path.GetTempFileName();
        float[,] heights = Manager.GetTerrainHeights(1);
        heights[3, 4] = 0.9f;
        Manager.SetTerrainHeights(1, heights);

        save(path);
        // The binary file holding this one change is 12 bytes; the compressed size is not checked.
        Assert.True(compressed || new FileInfo(path).Length == 12);
        Manager.ResetTerrainHeights(1);
        // Loading a missing file leaves terrain 1 at its reset heights.
        load(path + ".missing");
        Assert.Equal(Manager.InitialHeights[1], Manager.GetTerrainHeights(1));
        load(path);
        File.Delete(path);

        Assert.Equal(new[] { (3, 4, 0.9f) }, Manager.ModifiedVerticesSinceConnection(1));
    }
}
