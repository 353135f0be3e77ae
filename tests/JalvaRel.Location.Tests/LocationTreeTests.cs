/*
 * Builds a location tree with one sensor on channel 3 and a length of 300, adds a joint at 100
 * with a branch of 80, and checks distances along the main path. It then saves the tree through
 * LocationShematicDatabase under a temporary Root, reloads it and removes the joint. Root is
 * process-wide, so the finally block deletes the folder and resets Root to null, after which Load
 * returns null.
 */
using System;
using System.IO;
using System.Linq;
using JalvaRel.Location;
using Xunit;

namespace JalvaRel.Location.Tests
{
    public class LocationTreeTests
    {
        [Fact]
        public void RouteEditsKeepPositionsAndSurviveTheStore()
        {
            var tree = LocationTree.Default(new[] { new SensorDefinition { Channel = 3, Key = "SENSOR" } }, 300);
            var start = tree.Items[0];
            var joint = start.Insert(start.Items[0], 100);
            // A branch of 80 from the joint; its end lies at 100 + 80 = 180 from the start.
            joint.Insert(null, 80);
            tree.SetParentsDown();

            var path = tree.GetMainPath();
            // Main path: start at 0, joint at 100, end at 300.
            Assert.Equal(new[] { 0.0, 100, 300 }, path.Select(tree.AbsDistance));
            Assert.Equal(300, tree.MaxDistance());
            Assert.Equal(3, start.AllItems().Count());

            var root = Path.Combine(Path.GetTempPath(), "loc-" + Guid.NewGuid());
            LocationShematicDatabase.Root = root;
            try
            {
                var store = new LocationTreeWrappeerCollection();
                // Stores the tree for channel 3 together with 0.6, which is read back as VOP.
                store.SetTree(tree, 0.6, 3);
                LocationShematicDatabase.Save(store);
                var loaded = LocationShematicDatabase.Load().GetWrapper(3);

                Assert.Equal(0.6, loaded.VOP);
                Assert.Equal(new[] { 0.0, 100, 300 }, loaded.Tree.GetMainPath().Select(loaded.Tree.AbsDistance));
                Assert.Equal("SENSOR", loaded.Tree.Items[0].Settings.Sensors.Single().Key);
                // Removing the joint keeps the end and the branch where they were on the cable.
                loaded.Tree.GetMainPath()[1].Remove();
                // After the removal, the start's children are the former end at 300 and the branch
                // end at 180.
                Assert.Equal(new[] { 300.0, 180 }, loaded.Tree.Items[0].Items.Select(loaded.Tree.AbsDistance));
                Assert.Null(LocationShematicDatabase.Load().GetWrapper(3, 4));
            }
            finally
            {
                Directory.Delete(root, true);
                LocationShematicDatabase.Root = null;
            }
            Assert.Null(LocationShematicDatabase.Load());
        }
    }
}
