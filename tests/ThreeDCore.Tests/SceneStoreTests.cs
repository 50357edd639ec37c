using ThreeDCore.Core;
using Xunit;

namespace ThreeDCore.Tests;

public class SceneStoreTests
{
    [Fact]
    public void Save_load_list_and_delete_a_scene()
    {
        var s = Editing.CreateScene("Test");
        var box = Primitives.Box(10, 20, 30);
        box.Id = Editing.NewId();
        Editing.AddMeshNode(s, box, "Kocka");
        SceneStore.Save(s);
        SceneStore.SaveMesh(s, box);

        Assert.StartsWith(TestEnv.Home, SceneStore.Root);
        var back = SceneStore.Load(s.Id)!;
        Assert.Equal("Test", back.Name);
        Assert.Single(back.Nodes);
        Assert.Equal(box.TriangleCount, SceneStore.LoadMesh(back, back.Nodes[0].MeshId!)!.TriangleCount);
        Assert.Contains(SceneStore.ListAll(), x => x.Id == s.Id);

        SceneStore.Delete(s.Id);
        Assert.Null(SceneStore.Load(s.Id));
    }
}
