using AGXUnity;
using AGXUnity.Collide;
using AGXUnity.Model;
using TellaDor.Services;
using UnityEngine;
using VehicleDynamics;
using Zenject;

// The engine's part: the scene that Unity would load, its services bound and injected, every script started,
// and then frames of one simulation step and one Update each.
public class Scene
{
    public readonly DeformableTerrainManager Manager;
    public readonly DeformableTerrain Terrain1, Terrain2;
    public readonly GameObject Vehicle = new GameObject();
    public readonly HopperParticlesDetector Hopper;
    public readonly MultipleShovelLoad ShovelLoad;
    public readonly VehicleService VehicleService = new VehicleService();

    public Scene()
    {
        // Two 32 m terrains side by side along x, their surface 20 m up, and the vehicle 2 m above terrain 2.
        Terrain1 = AddTerrain(1, new Vector3(0, 0, 0));
        Terrain2 = AddTerrain(2, new Vector3(32, 0, 0));
        GameObject chassis = new GameObject { layer = LayerMask.NameToLayer("P_UserVehicle") };
        chassis.transform.parent = Vehicle.transform;
        chassis.transform.position = new Vector3(48, 22, 16);
        chassis.AddComponent<BoxCollider>().size = new Vector3(2, 1, 4);

        GameObject hopper = new GameObject();
        hopper.AddComponent<Shape>();
        Hopper = hopper.AddComponent<HopperParticlesDetector>();
        Hopper.terrain = Terrain1;

        ShovelLoad = new GameObject().AddComponent<MultipleShovelLoad>();
        ShovelLoad.shovel = ShovelLoad.gameObject.AddComponent<DeformableTerrainShovel>();
        ShovelLoad.terrain = new[] { Terrain1, Terrain2 };
        ShovelLoad.terrain1 = Terrain1;
        ShovelLoad.terrain2 = Terrain2;

        Manager = new GameObject().AddComponent<DeformableTerrainManager>();
        DiContainer container = new DiContainer();
        container.BindInstance<IVehicleService>(VehicleService);
        container.BindInstance<IGUIService>(new GUIService());
        container.BindInstance<ILocalizationService>(new LocalizationService());
        container.Inject(Manager);

        SendMessage("Start");
        Manager.Initialize();
        VehicleService.MainVehicle = new Vehicle { Model3D = Vehicle };
    }

    public void RunFrame()
    {
        Simulation.Instance.DoStep();
        SendMessage("Update");
    }

    // Plays the physics: lowers the first vertices of a terrain, row by row, by 8 m.
    public static void Lower(DeformableTerrain terrain, int vertices)
    {
        for (int i = 0; i < vertices; i++)
        {
            agx.Vec2i vertex = new agx.Vec2i(i / 33, i % 33);
            terrain.Native.setHeight(vertex, terrain.Native.getHeight(vertex) - 8);
        }
    }

    // Plays the physics: a new particle of the terrain enters the shovel's soil aggregate on it.
    public void PutIntoShovel(DeformableTerrain terrain)
    {
        agx.ParticlePtr particle = terrain.Native.getSoilSimulationInterface().getGranularBodySystem().createParticle();
        terrain.Native.getToolCollection(ShovelLoad.shovel.Native).getSoilParticleAggregate().getInnerBodyParticles().Add(particle);
    }

    static void SendMessage(string methodName)
    {
        foreach (Transform transform in Object.FindObjectsOfType<Transform>())
        {
            transform.gameObject.SendMessage(methodName);
        }
    }

    static DeformableTerrain AddTerrain(int terrainId, Vector3 position)
    {
        GameObject gameObject = new GameObject { layer = LayerMask.NameToLayer("P_Ground") };
        gameObject.transform.position = position;
        TerrainData terrainData = new TerrainData { heightmapResolution = 33, size = new Vector3(32, 40, 32) };
        float[,] heights = new float[33, 33];
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i / 33, i % 33] = 0.5f;
        }
        terrainData.SetHeights(0, 0, heights);
        gameObject.AddComponent<Terrain>().terrainData = terrainData;
        gameObject.AddComponent<TerrainCollider>();
        gameObject.AddComponent<DeformableTerrainDescriptor>().TerrainId = terrainId;
        return gameObject.AddComponent<DeformableTerrain>();
    }
}
