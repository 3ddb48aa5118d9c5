/*
 * Tests how the local body looks to its own player while invisible. The first test presses the
 * menu buttons in order: toggle on, Self View twice, toggle off. It checks that the body mesh is
 * swapped for a cut copy and later restored, that renderers are hidden (including ones added
 * later), and that each renderer's own enabled state comes back. The second test builds skinned
 * renderers with chosen bone weights and checks which triangles the hands-only mode keeps.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;
using IntList = Il2CppSystem.Collections.Generic.List<int>;

namespace InvisibleTouch.Tests;

public class SelfViewTests : ModTest
{
    /// <summary>
    /// Copies the index list of submesh 0 into a plain array, so tests can compare triangles by
    /// value.
    /// </summary>
    private static int[] Triangles(Mesh mesh)
    {
        IntList triangles = new IntList();
        mesh.GetTriangles(triangles, 0);
        return triangles.ToArray();
    }

    /// <summary>
    /// Creates a skinned renderer under the avatar with the given mesh and bone list; the
    /// null-forgiving operator lets a renderer be built with no mesh at all.
    /// </summary>
    private SkinnedMeshRenderer Skinned(string name, Mesh? mesh, params Transform[] bones)
    {
        SkinnedMeshRenderer renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        renderer.transform.parent = Rig.avatar.transform;
        renderer.sharedMesh = mesh!;
        renderer.bones = new Il2CppReferenceArray<Transform>(bones);
        return renderer;
    }

    [Fact]
    public void SelfView_HidesOrCutsTheLocalBody_AndRestoresIt()
    {
        // Starts disabled, so the end of the test can show that toggling off restores each
        // renderer's earlier state instead of enabling everything.
        Renderer cape = new GameObject("Cape").AddComponent<Renderer>();
        cape.transform.parent = Rig.avatar.transform;
        cape.enabled = false;
        SkinnedMeshRenderer body = Rig.avatar.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Mesh original = body.sharedMesh;
        FunctionElement selfView = Element<FunctionElement>("Self View");

        Element<FunctionElement>("Toggle Invisibility").Press();
        Assert.All(Renderers(Rig).Where(renderer => renderer != cape), renderer => Assert.True(renderer.enabled));

        selfView.Press();
        Assert.All(Renderers(Rig).Where(renderer => renderer != cape), renderer => Assert.True(renderer.enabled));
        // The first Self View press swaps in a new mesh that keeps one triangle (3,4,5); the
        // original asset still holds its 9 indices, so the cut never edits the shared mesh.
        Assert.NotSame(original, body.sharedMesh);
        Assert.Equal(new[] { 3, 4, 5 }, Triangles(body.sharedMesh));
        Assert.Equal(9, Triangles(original).Length);

        selfView.Press();
        Assert.Same(original, body.sharedMesh);
        Assert.All(Renderers(Rig), renderer => Assert.False(renderer.enabled));
        // Added under the physics rig after the body was hidden; half a second of frames is enough
        // for it to be found and disabled too.
        Renderer rebuilt = new GameObject("Rebuilt").AddComponent<Renderer>();
        rebuilt.transform.parent = Rig.physicsRig.transform;
        Frame(0.5f);
        Assert.False(rebuilt.enabled);

        // Moves the clock 10s forward, past the toggle cooldown, so the second toggle is not
        // blocked.
        Time.realtimeSinceStartup += 10f;
        Element<FunctionElement>("Toggle Invisibility").Press();
        Assert.All(Renderers(Rig).Where(renderer => renderer != cape), renderer => Assert.True(renderer.enabled));
        Assert.False(cape.enabled);
    }

    [Fact]
    public void HandsOnly_KeepsTrianglesWithThreeHandCorners_AndHandShapedRenderers()
    {
        Transform forearm = Rig.avatar.wristLf.parent;
        Mesh mesh = new Mesh
        {
            boneWeights = new Il2CppStructArray<BoneWeight>(new[]
            {
                new BoneWeight { boneIndex0 = 1, weight0 = 0.6f, weight1 = 0.4f },
                new BoneWeight { boneIndex0 = 1, weight0 = 1f },
                new BoneWeight { boneIndex0 = 1, weight0 = 1f },
                new BoneWeight { boneIndex0 = 1, weight0 = 0.3f, weight1 = 0.7f },
                new BoneWeight { weight0 = 1f },
            }),
        };
        // Of these four triangles only (0,1,2) survives: (1,2,3) and (0,1,4) each have a corner
        // that is not on the hand, and (1,2,9) points past the five vertices.
        mesh.SetTriangles(new IntList { 0, 1, 2, 1, 2, 3, 0, 1, 4, 1, 2, 9 }, 0);
        SkinnedMeshRenderer sleeve = Skinned("Sleeve", mesh, forearm, Rig.avatar.wristLf);
        SkinnedMeshRenderer glove = Skinned("Glove", null, forearm);
        SkinnedMeshRenderer cuff = Skinned("Cuff", mesh, Rig.avatar.wristLf);
        SkinnedMeshRenderer handBody = Skinned("Hand_Body", mesh, forearm);

        InvisibilityManager.SelfView = SelfViewMode.HandsOnly;
        InvisibilityManager.Toggle();

        Assert.Equal(new[] { 0, 1, 2 }, Triangles(sleeve.sharedMesh));
        Assert.True(sleeve.enabled && glove.enabled && cuff.enabled);
        Assert.Same(mesh, cuff.sharedMesh);
        // Named like a hand but bound only to the forearm, so its name alone does not keep it
        // visible.
        Assert.False(handBody.enabled);
    }
}
