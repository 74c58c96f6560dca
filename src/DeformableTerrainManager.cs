/*
 * Gathers every terrain that has a DeformableTerrainDescriptor, snapshots its starting heightmap,
 * and moves height changes between AGX deformable terrains and Unity heightmaps. Initialize must
 * run first, since it fills the three dictionaries that every other method indexes by terrain id.
 * After each simulation step, OnSimulationPost asks AGX for each terrain's modified vertices and
 * raises OnTerrainModified. CompressModifiedVertices packs vertex lists as 12-byte records inside
 * gzip, and SetModifiedVertices unpacks such a packet into a terrain with both indices mirrored.
 * Resets are refused while a vehicle collider stands over a deformable terrain, and the state of
 * terrain id 1 can be saved to and loaded from files. Most methods branch on isParallel or
 * isParallelStatic, and Initialize sets both to true.
 */
using AGXUnity;
using AGXUnity.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using VehicleDynamics;
using Zenject;

public class DeformableTerrainManager : MonoBehaviour
{
    /// <summary>
    /// Keyed by descriptor TerrainId and filled only for descriptors that carry both a Terrain and
    /// a DeformableTerrain, so it can hold fewer ids than Terrains.
    /// </summary>
    public Dictionary<int, DeformableTerrain> DeformableTerrains { get; set; } = new();
    /// <summary>
    /// Each terrain's heightmap as read in Initialize, indexed the way GetHeights returns it; it is
    /// the baseline for ModifiedVerticesSinceConnection and ResetTerrainHeights.
    /// </summary>
    public Dictionary<int, float[,]> InitialHeights { get; set; } = new();
    public Dictionary<int, Terrain> Terrains { get; set; } = new();

    [Inject] readonly IVehicleService vehicleService;
    [Inject] readonly TellaDor.Services.IGUIService guiService;
    [Inject] readonly TellaDor.Services.ILocalizationService localizationService;

    const int modifiedVerticesThreshold = 30;

    List<BoxCollider> userVehicleColliders;

    /// <summary>
    /// Reset rays start this far above each vehicle corner and reach at most
    /// resetRaycastMaxDistance downward; with the defaults, a ray starts at the corner and reaches
    /// 10 units below it.
    /// </summary>
    public int resetRaycastHeight = 0;
    public float resetRaycastMaxDistance = 10f;
    /// <summary>
    /// Initialize sets this to the P_Ground layer only, so the reset raycasts ignore colliders on
    /// every other layer.
    /// </summary>
    LayerMask terrainMask;

    public int currentTerrainId = 1;

    public bool isParallel;
    /// <summary>
    /// A static copy of the flag for the static byte-conversion methods, which have no instance to
    /// read it from.
    /// </summary>
    public static bool isParallelStatic;

    /// <summary>
    /// Raised with a terrain id and the vertices AGX reported as changed; their heights are already
    /// divided by the heightmap's vertical scale.
    /// </summary>
    public event Action<int, List<(int x, int y, float height)>> OnTerrainModified;
    /// <summary>
    /// Raised with one terrain id, or with -1 after ResetAllDeformableTerrainHeights has reset
    /// every deformable terrain.
    /// </summary>
    public event Action<int> OnTerrainReset;

    public void Initialize()
    {
        isParallel = true;
        isParallelStatic = true;
        // A descriptor without a Terrain on the same object is skipped; a duplicate TerrainId
        // makes Dictionary.Add throw, which ends the scan partway.
        foreach (DeformableTerrainDescriptor descriptor in FindObjectsOfType<DeformableTerrainDescriptor>())
        {
            if (descriptor.TryGetComponent(out Terrain t))
            {
                Terrains.Add(descriptor.TerrainId, t);
                TerrainData td = t.terrainData;
                // Reads the full-resolution grid, e.g. a resolution of 513 gives a 513×513 array;
                // later comparisons assume the resolution stays the same.
                float[,] heights = td.GetHeights(0, 0, td.heightmapResolution, td.heightmapResolution);
                InitialHeights.Add(descriptor.TerrainId, heights);
                if (descriptor.TryGetComponent(out DeformableTerrain deformableTerrainAGX))
                {
                    DeformableTerrains.Add(descriptor.TerrainId, deformableTerrainAGX);                    
                }
            }
        }
        // userVehicleColliders stays null until the vehicle-ready callback runs, and the
        // vehicle-over-terrain checks iterate over it.
        vehicleService.SubscribeVehicleReady(OnVehicleReady);
        terrainMask = LayerMask.GetMask("P_Ground");
    }

    private void OnVehicleReady()
    {
        if (vehicleService.MainVehicle != null)
        {
            // Only box colliders on the P_UserVehicle layer count as the vehicle's footprint; if
            // MainVehicle is null, the list keeps its previous value.
            userVehicleColliders = vehicleService.MainVehicle.Model3D.GetComponentsInChildren<BoxCollider>().Where(boxCollider => boxCollider.gameObject.layer == LayerMask.NameToLayer("P_UserVehicle")).ToList();

        }
    }
    public List<(int x, int y, float height)> ModifiedVerticesSinceConnection(int terrainId)
    {
        Debug.Log($"[DeformableTerrain] ModifiedVerticesSinceConnection() -> isParallel {isParallel}");

        // Both branches compare every cell with exact float equality, so any difference counts as
        // a change. The parallel branch spreads first-index values across threads, so its result
        // order is not fixed.
        if (isParallel)
        {
            float[,] currentHeights = GetTerrainHeights(terrainId);
            float[,] initialHeights = InitialHeights[terrainId];
            ConcurrentBag<(int x, int y, float height)> modifiedVertices = new();

            Parallel.For(0, currentHeights.GetLength(0), x =>
            {
                for (int y = 0; y < currentHeights.GetLength(1); y++)
                {
                    if (currentHeights[x, y] != initialHeights[x, y])
                    {
                        modifiedVertices.Add((x, y, currentHeights[x, y]));
                    }
                }
            });

            return modifiedVertices.ToList();
        }
        else
        {
            float[,] currentHeights = GetTerrainHeights(terrainId);
            float[,] initialHeights = InitialHeights[terrainId];
            List<(int x, int y, float height)> modifiedVertices = new();

            for (int x = 0; x < currentHeights.GetLength(0); x++)
            {
                for (int y = 0; y < currentHeights.GetLength(1); y++)
                {
                    if (currentHeights[x, y] != initialHeights[x, y])
                    {
                        modifiedVertices.Add((x, y, currentHeights[x, y]));
                    }
                }
            }

            return modifiedVertices;
        }

    }
    /// <summary>
    /// GetHeights returns a new array, so callers can edit it and write it back with
    /// SetTerrainHeights.
    /// </summary>
    public float[,] GetTerrainHeights(int terrainId)
    {
        Terrain terrain = Terrains[terrainId];
        TerrainData terrainData = terrain.terrainData;
        return terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);
    }

    /// <summary>
    /// Writes each vertex at [x, y] without mirroring and lowers it by 20 divided by the terrain's
    /// height size; e.g. with size.y 40, a received 0.6 is stored as 0.1.
    /// </summary>
    public void SetTerrainHeights(int terrainId, List<(int x, int y, float height)> modifiedVertices)
    {
        Debug.Log($"[DeformableTerrain] SetTerrainHeights() -> isParallel {isParallel}");
        if (isParallel)
        {
            Terrain terrain = Terrains[terrainId];
            TerrainData terrainData = terrain.terrainData;
            int heightmapResolution = terrainData.heightmapResolution;
            float[,] terrainHeights = terrainData.GetHeights(0, 0, heightmapResolution, heightmapResolution);

            // Keyed by cell, so if the list holds one cell twice only one entry survives; which
            // one survives depends on thread timing, while the sequential branch keeps the last.
            ConcurrentDictionary<(int, int), float> heightUpdates = new ConcurrentDictionary<(int, int), float>();
            // Unity's terrain data may only be read on the main thread, so the offset is taken here.
            float offset = 20 / terrainData.size.y;

            Parallel.ForEach(modifiedVertices, vertex =>
            {
                var (x, y, height) = vertex;
                float newHeight = height - offset;

                // Store the new height in a thread-safe way
                heightUpdates.TryAdd((x, y), newHeight);
            });

            // Apply height updates in a sequential step
            foreach (var update in heightUpdates)
            {
                // All writes happen on the calling thread after the parallel pass, and then one
                // SetHeights call pushes the whole array.
                terrainHeights[update.Key.Item1, update.Key.Item2] = update.Value;
            }

            terrainData.SetHeights(0, 0, terrainHeights);
        }
        else
        {
            Terrain terrain = Terrains[terrainId];
            TerrainData terrainData = terrain.terrainData;
            float[,] terrainHeights = terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);
            foreach ((int x, int y, float height) in modifiedVertices)
            {
                terrainHeights[x, y] = height - 20 / terrainData.size.y;
            }
            terrainData.SetHeights(0, 0, terrainHeights);
        }

    }
    /// <summary>
    /// AGX heights are reset only when no vehicle corner ray hits this terrain's collider;
    /// otherwise a three-second popup appears and no event is raised.
    /// </summary>
    public void ResetDeformableTerrainHeights(int terrainId)
    {
        if (!IsVehicleOverDeformableTerrain(terrainId))
        {
            DeformableTerrains[terrainId].ResetHeights();
            OnTerrainReset?.Invoke(terrainId);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2442"), localizationService.Get("Locution_2443"), 3);
        }
    }

    /// <summary>
    /// All or nothing: if the vehicle stands over any deformable terrain, none of them is reset.
    /// </summary>
    public void ResetAllDeformableTerrainHeights()
    {
        if (!IsVehicleOverAnyDeformableTerrain())
        {
            foreach (var deformableTerrain in DeformableTerrains.Values)
            {
                deformableTerrain.ResetHeights();
            }
            OnTerrainReset?.Invoke(-1);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2444"), localizationService.Get("Locution_2445"), 3);
        }
    }
    /// <summary>
    /// Restores the Unity heightmap straight from the Initialize snapshot, without AGX, the vehicle
    /// check or OnTerrainReset.
    /// </summary>
    public void ResetTerrainHeights(int terrainId)
    {
        Terrains[terrainId].terrainData.SetHeights(0, 0, InitialHeights[terrainId]);
    }
    /// <summary>
    /// The SimulationPost handler is added once for all listeners and removed with the last one,
    /// so each listener gets the vertices once per step.
    /// </summary>
    public void SubscribeToTerrainUpdates(Action<int, List<(int x, int y, float height)>> modifiedVerticesHandler, Action<int> resetHandler)
    {
        Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
        Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
        OnTerrainModified += modifiedVerticesHandler;
        OnTerrainReset += resetHandler;
    }
    /// <summary>
    /// The step callback is removed only when no modification handler remains; reset handlers alone
    /// do not keep it registered.
    /// </summary>
    public void UnsubscribeFromTerrainUpdates(Action<int, List<(int x, int y, float height)>> modifiedVerticesHandler, Action<int> resetHandler)
    {
        OnTerrainModified -= modifiedVerticesHandler;
        OnTerrainReset -= resetHandler;
        if (OnTerrainModified == null) Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
    }

    /// <summary>
    /// Runs after each AGX step. Terrains whose list comes back empty, including any with 30 or
    /// fewer changed vertices, raise no event.
    /// </summary>
    private void OnSimulationPost()
    {
        Debug.Log($"[DeformableTerrain] OnSimulationPost() -> isParallel {isParallel}");

        if (isParallel)
        {
            List<(int terrainId, List<(int x, int y, float height)> modifiedVertices)> terrainUpdates = new();

            // The terrains are read on the calling thread, since Unity's terrain data is main-thread
            // only; GetModifiedVertices reads each one's vertices in parallel.
            foreach (int terrainId in DeformableTerrains.Keys)
            {
                List<(int, int, float)> modifiedVertices = GetModifiedVertices(terrainId);
                if (modifiedVertices.Count > 0)
                {
                    terrainUpdates.Add((terrainId, modifiedVertices));
                }
            }

            // Invoke events in the main thread to maintain thread safety
            foreach (var update in terrainUpdates)
            {
                OnTerrainModified?.Invoke(update.terrainId, update.modifiedVertices);
            }
        }
        else
        {
            foreach (int terrainId in DeformableTerrains.Keys)
            {
                List<(int, int, float)> modifiedVertices = GetModifiedVertices(terrainId);
                if (modifiedVertices.Count > 0)
                {
                    OnTerrainModified?.Invoke(terrainId, modifiedVertices);
                }
            }
        }

    }

    /// <summary>
    /// Reads AGX's changed grid indices and converts each height to (native height − MaximumDepth)
    /// / heightmapScale.y; e.g. a height of 3, MaximumDepth 1 and scale 20 give 0.1.
    /// </summary>
    public List<(int x, int y, float height)> GetModifiedVertices(int terrainId)
    {
        Debug.Log($"[DeformableTerrain] GetModifiedVertices() -> isParallel {isParallel}");
        if (isParallel)
        {
            ConcurrentBag<(int x, int y, float height)> modifiedVertices = new();

            agxTerrain.ModifiedVerticesVector modifiedVerticesAGX = DeformableTerrains[terrainId].Native.getModifiedVertices();

            // A list of 30 or fewer vertices yields an empty result, so only 31 or more are
            // converted and reported.
            if (modifiedVerticesAGX.Count > modifiedVerticesThreshold)
            {
                DeformableTerrain sourceTerrain = DeformableTerrains[terrainId];
                float scale = sourceTerrain.TerrainData.heightmapScale.y;

                // Each worker adds to the ConcurrentBag, so the returned order can differ between
                // calls.
                Parallel.ForEach(modifiedVerticesAGX, index =>
                {
                    float height = (float)sourceTerrain.Native.getHeight(index);
                    //Preventing random jump in y.
                    height = (height - sourceTerrain.MaximumDepth) / scale;
                    modifiedVertices.Add(((int)index.x, (int)index.y, height));
                });
            }

            return modifiedVertices.ToList();
        }
        else
        {
            List<(int x, int y, float height)> modifiedVertices = new();

            agxTerrain.ModifiedVerticesVector modifiedVerticesAGX = DeformableTerrains[terrainId].Native.getModifiedVertices();
            if (modifiedVerticesAGX.Count > modifiedVerticesThreshold)
            {
                DeformableTerrain sourceTerrain = DeformableTerrains[terrainId];
                float scale = sourceTerrain.TerrainData.heightmapScale.y;
                foreach (var index in modifiedVerticesAGX)
                {
                    float height = (float)sourceTerrain.Native.getHeight(index);
                    //Preventing random jump in y.
                    height = (height - sourceTerrain.MaximumDepth) / scale;
                    modifiedVertices.Add(((int)index.x, (int)index.y, height));
                }
            }

            return modifiedVertices;
        }
    }

    /// <summary>
    /// Unpacks a packet and writes each height with both indices mirrored as i → resolution − i −
    /// 1; e.g. at resolution 513, vertex (0, 10) lands at column 512, row 502.
    /// </summary>
    public void SetModifiedVertices(int terrainId, byte[] modifiedVerticesCompressed)
    {
        Debug.Log($"[DeformableTerrain] SetModifiedVertices() -> isParallel {isParallel}");

        if (isParallel)
        {
            List<(int x, int y, float height)> modifiedVertices = DecompressModifiedVertices(modifiedVerticesCompressed);

            Terrain terrain = Terrains[terrainId];
            int resolution = terrain.terrainData.heightmapResolution;
            float[,] heightsBuffer = terrain.terrainData.GetHeights(0, 0, resolution, resolution);

            // Each vertex writes its own cell of the copied buffer; if a cell appears twice, which
            // value remains depends on thread order. The buffer goes back to the terrain once, at
            // the end.
            Parallel.ForEach(modifiedVertices, vertex =>
            {
                var (x, y, height) = vertex;
                int adjustedX = resolution - x - 1;
                int adjustedY = resolution - y - 1;
                heightsBuffer[adjustedY, adjustedX] = height;
            });

            terrain.terrainData.SetHeightsDelayLOD(0, 0, heightsBuffer);
        }
        else
        {
            List<(int x, int y, float height)> newModifiedVertices = DecompressModifiedVertices(modifiedVerticesCompressed);
            Terrain terrain = Terrains[terrainId];
            int resolution = terrain.terrainData.heightmapResolution;
            float[,] heightsBuffer = new float[1, 1]; // Buffer of 1 by 1 pixel to avoid copying whole map for one point changes
            foreach ((int x, int y, float height) in newModifiedVertices)
            {
                int xAdjusted = resolution - x - 1;
                int yAdjusted = resolution - y - 1;
                heightsBuffer[0, 0] = height;
                // Each call writes one sample at column xAdjusted, row yAdjusted, the same cell
                // the parallel branch reaches through [adjustedY, adjustedX].
                terrain.terrainData.SetHeightsDelayLOD(xAdjusted, yAdjusted, heightsBuffer);
            }
        }
    }
    /// <summary>
    /// The packet is ConvertToByteArray's 12-byte records wrapped in gzip;
    /// DecompressModifiedVertices undoes both steps in reverse order.
    /// </summary>
    public static byte[] CompressModifiedVertices(List<(int x, int y, float height)> modifiedVertices)
    {
        return CompressByteArray(ConvertToByteArray(modifiedVertices));
    }
    public static List<(int x, int y, float height)> DecompressModifiedVertices(byte[] compressedData)
    {
        return ConvertToVerticesList(DecompressByteArray(compressedData));
    }
    
    /// <summary>
    /// Packs vertex i at byte 12·i as x, y, height in the machine's byte order; e.g. three vertices
    /// give 36 bytes, and the third one's height starts at offset 32.
    /// </summary>
    public static byte[] ConvertToByteArray(List<(int x, int y, float height)> modifiedVertices)
    {
        Debug.Log($"[DeformableTerrain] ConvertToByteArray() -> isParallelStatic {isParallelStatic}");

        if (isParallelStatic)
        {
            int intSize = sizeof(int); // 4 bytes
            int floatSize = sizeof(float); // 4 bytes
            int vertexSize = intSize * 2 + floatSize; // x, y (4 bytes each) + height (4 bytes)
            byte[] byteArray = new byte[modifiedVertices.Count * vertexSize];

            // Each index writes only its own 12-byte slot, so the parallel pass keeps the list's
            // order.
            Parallel.For(0, modifiedVertices.Count, i =>
            {
                var vertex = modifiedVertices[i];
                int baseIndex = i * vertexSize;

                Buffer.BlockCopy(BitConverter.GetBytes(vertex.x), 0, byteArray, baseIndex, intSize);
                Buffer.BlockCopy(BitConverter.GetBytes(vertex.y), 0, byteArray, baseIndex + intSize, intSize);
                Buffer.BlockCopy(BitConverter.GetBytes(vertex.height), 0, byteArray, baseIndex + intSize * 2, floatSize);
            });

            return byteArray;
        }
        else
        {
            int intSize = sizeof(int); // 4 bytes
            int floatSize = sizeof(float); // 4 bytes
            int vertexSize = intSize * 2 + floatSize; // x, y (4 bytes each) + height (4 bytes)
            byte[] byteArray = new byte[modifiedVertices.Count * vertexSize];
            for (int i = 0; i < modifiedVertices.Count; i++)
            {
                (int x, int y, float height) = modifiedVertices[i];
                int baseIndex = i * vertexSize;

                Buffer.BlockCopy(BitConverter.GetBytes(x), 0, byteArray, baseIndex, intSize);
                Buffer.BlockCopy(BitConverter.GetBytes(y), 0, byteArray, baseIndex + intSize, intSize);
                Buffer.BlockCopy(BitConverter.GetBytes(height), 0, byteArray, baseIndex + intSize * 2, floatSize);
            }
            return byteArray;
        }

    }
    public static byte[] CompressByteArray(byte[] byteArray)
    {
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
        {
            // Closing the gzip stream before ToArray flushes its final block; MemoryStream.ToArray
            // still works after the inner stream has been closed.
            using (GZipStream gzipStream = new GZipStream(memoryStream, System.IO.Compression.CompressionLevel.Optimal))
            {
                gzipStream.Write(byteArray, 0, byteArray.Length);
                gzipStream.Close();
                return memoryStream.ToArray();
            }
        }
    }
    /// <summary>
    /// Inflates the whole packet into memory; input that is not gzip data makes the GZipStream
    /// throw.
    /// </summary>
    public static byte[] DecompressByteArray(byte[] compressedData)
    {
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(compressedData))
        {
            using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                using (System.IO.MemoryStream decompressedStream = new System.IO.MemoryStream())
                {
                    gzipStream.CopyTo(decompressedStream);
                    return decompressedStream.ToArray();
                }
            }
        }
    }
    /// <summary>
    /// The record count is the byte length divided by 12, rounded down; e.g. 40 bytes give three
    /// vertices and the last 4 bytes are ignored, while an empty array gives an empty list.
    /// </summary>
    public static List<(int x, int y, float height)> ConvertToVerticesList(byte[] byteArray)
    {
        Debug.Log($"[DeformableTerrain] ConvertToVerticesList() -> isParallelStatic {isParallelStatic}");

        if (isParallelStatic)
        {
            int intSize = sizeof(int); // 4 bytes
            int floatSize = sizeof(float); // 4 bytes
            int vertexSize = intSize * 2 + floatSize; // x, y (4 bytes each) + height (4 bytes)

            int length = byteArray.Length / vertexSize; // Number of vertices
            var verticesArray = new (int x, int y, float height)[length];

            // Writing into a preallocated array by index keeps the packed order, unlike the bags
            // used in the other parallel branches.
            Parallel.For(0, length, i =>
            {
                int x = BitConverter.ToInt32(byteArray, i * vertexSize);
                int y = BitConverter.ToInt32(byteArray, i * vertexSize + intSize);
                float height = BitConverter.ToSingle(byteArray, i * vertexSize + intSize * 2);
                verticesArray[i] = (x, y, height);
            });

            // Convert the array to a list
            return new List<(int x, int y, float height)>(verticesArray);
        }
        else
        {
            int intSize = sizeof(int); // 4 bytes
            int floatSize = sizeof(float); // 4 bytes
            int vertexSize = intSize * 2 + floatSize; // x, y (4 bytes each) + height (4 bytes)
            int length = byteArray.Length / vertexSize;
            List<(int x, int y, float height)> modifiedVertices = new List<(int x, int y, float height)>(length);
            for (int i = 0; i < length; i++)
            {
                int x = BitConverter.ToInt32(byteArray, i * vertexSize);
                int y = BitConverter.ToInt32(byteArray, i * vertexSize + intSize);
                float height = BitConverter.ToSingle(byteArray, i * vertexSize + intSize * 2);
                modifiedVertices.Add((x, y, height));
            }
            return modifiedVertices;
        }

    }

    /// <summary>
    /// Casts a ray downward from four corners of every vehicle box collider and returns true at the
    /// first ray whose nearest P_Ground hit is this terrain's collider; a ground collider above the
    /// terrain blocks the ray.
    /// </summary>
    private bool IsVehicleOverDeformableTerrain(int terrainId)
    {
        // The collider comes from the descriptor on or under the DeformableTerrain object, not
        // from the Terrains dictionary.
        TerrainCollider deformableTerrainCollider = DeformableTerrains[terrainId].GetComponentInChildren<DeformableTerrainDescriptor>().TerrainCollider;
        foreach (BoxCollider userVehicleCollider in userVehicleColliders)
        {
            Vector3[] cornersCollider = GetBoxColliderBaseCorners(userVehicleCollider);
            foreach (Vector3 corner in cornersCollider)
            {
                Vector3 raycastOrigin = corner + Vector3.up * resetRaycastHeight;
                Vector3 rayCastDirection = -Vector3.up;
                if (Physics.Raycast(raycastOrigin, rayCastDirection, out RaycastHit hit, resetRaycastMaxDistance, terrainMask))
                {
                    if (hit.collider == deformableTerrainCollider)
                    {
                        return true;
                    }
                }
            }
        }
        return false;


    }

    /// <summary>
    /// Stops at the first terrain found under the vehicle.
    /// </summary>
    private bool IsVehicleOverAnyDeformableTerrain()
    {
        foreach(int terrainId in DeformableTerrains.Keys)
        {
            if (IsVehicleOverDeformableTerrain(terrainId)) return true;
        }
        return false;
    }

    /// <summary>
    /// The corners lie in the plane through the collider's center, at ± half the size on x and z.
    /// They are mapped to world space, so the collider's rotation and scale apply.
    /// </summary>
    private Vector3[] GetBoxColliderBaseCorners(BoxCollider collider)
    {
        Vector3[] corners = new Vector3[4];

        Vector3 center = collider.center; // Default (0,0,0)
        Vector3 extents = collider.size * 0.5f;

        corners[0] = collider.transform.TransformPoint(center + new Vector3(-extents.x, 0, -extents.z));
        corners[1] = collider.transform.TransformPoint(center + new Vector3(extents.x, 0, -extents.z));
        corners[2] = collider.transform.TransformPoint(center + new Vector3(-extents.x, 0, extents.z));
        corners[3] = collider.transform.TransformPoint(center + new Vector3(extents.x, 0, extents.z));

        return corners;
    }


    public void SetTerrainHeights(int terrainId, float[,] heights)
    {
        Terrains[terrainId].terrainData.SetHeights(0, 0, heights);
    }

    /// <summary>
    /// Only source changes above the 30-vertex threshold are copied; they pass through the compress
    /// and decompress round trip and land mirrored on the target.
    /// </summary>
    public void CloneTerrainStatus(int sourceTerrainId, int targetTerrainId)
    {
        byte[] modifiedVerticesCompressed = CompressModifiedVertices(GetModifiedVertices(sourceTerrainId));
        SetModifiedVertices(targetTerrainId,modifiedVerticesCompressed);
    }



    /// <summary>
    /// Saves terrain id 1 as raw 12-byte records of x, y and height from BinaryWriter, with no
    /// header and no count.
    /// </summary>
    public void SaveTerrainStateBinary(string path)
    {
        List<(int x, int y, float height)> modifiedVertices = ModifiedVerticesSinceConnection(1);
        using (BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Create)))
        {
            foreach ((int x, int y, float height) in modifiedVertices)
            {
                writer.Write(x);
                writer.Write(y);
                writer.Write(height);
            }
        }
    }

    public void LoadTerrainStateBinary(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        List<(int x, int y, float height)> modifiedVertices = new List<(int x, int y, float height)>();
        using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open)))
        {
            // Reads records until the stream ends; a file whose length is not a multiple of 12
            // ends with an EndOfStreamException on the partial record.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                float height = reader.ReadSingle();
                modifiedVertices.Add((x, y, height));
            }
        }
        // The saved heights are the live ones, so they are written back without the received
        // vertices' offset.
        float[,] heights = GetTerrainHeights(1);
        modifiedVertices.ForEach(vertex => heights[vertex.x, vertex.y] = vertex.height);
        SetTerrainHeights(1, heights);

    }

    /// <summary>
    /// Holds the same vertices as SaveTerrainStateBinary, but in CompressModifiedVertices' gzip
    /// packet format.
    /// </summary>
    public void SaveTerrainStateCompress(string path)
    {
        byte[] byteArray = CompressModifiedVertices(ModifiedVerticesSinceConnection(1));
        File.WriteAllBytes(path, byteArray);
    }

    /// <summary>
    /// A missing file is ignored; vertices are written unmirrored at [x, y], the same indexing
    /// ModifiedVerticesSinceConnection used when saving them.
    /// </summary>
    public void LoadTerrainStateDecompress(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        List<(int x, int y, float height)> modifiedVertices = DecompressModifiedVertices(File.ReadAllBytes(path));
        float[,] heights = GetTerrainHeights(1);
        modifiedVertices.ForEach(vertex => heights[vertex.x, vertex.y] = vertex.height);
        SetTerrainHeights(1, heights);
    }


}
