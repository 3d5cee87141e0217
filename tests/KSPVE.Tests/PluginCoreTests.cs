/*
 * Covers plug-in code that needs no game loop: saving and loading user nodes through the game's
 * cfg parser, the session marker file, and the guard around feature calls. Each test instance
 * creates its own temp root and points the static KSPUtil.ApplicationRootPath at it. That shared
 * static is why the class joins the "Game state" collection. Dispose deletes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KSPVE.Core;
using KSPVE.Pure.Config;
using UnityEngine;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The plug-in's own code that needs no running game: user.cfg, the session marker, the feature guard.</summary>
    [Collection("Game state")]
    public class PluginCoreTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "kspve-core-" + Guid.NewGuid().ToString("N"));

        public PluginCoreTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "GameData"));
            KSPUtil.ApplicationRootPath = _root;
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void SavedUserNodesLoadBackThroughTheGameParserAndKeepOtherNodes()
        {
            // The OTHER node is saved first, and later saves of KSPVE_SPACE must leave it in
            // place.
            KspConfig.SaveUserNodes(new[] { new CfgNode("OTHER").Add("keep", "yes") });
            var saved = new CfgNode("KSPVE_SPACE").Add("blackHoles", "False").Add("tint", "1, 0.5, 0.25");
            saved.AddChild(new CfgNode("CHILD").Add("slot", "0").Add("slot", "1"));
            KspConfig.SaveUserNodes(new[] { saved });
            // Saving a clone of the same node again replaces it rather than adding a second copy,
            // so only one KSPVE_SPACE loads back.
            KspConfig.SaveUserNodes(new[] { saved.Clone() });

            List<CfgNode> loaded = KspConfig.LoadUserNodes();
            Assert.Equal(new[] { "OTHER", "KSPVE_SPACE" }, loaded.ConvertAll(n => n.Name));
            Assert.Equal("yes", loaded[0].GetLast("keep"));
            Assert.Equal("1, 0.5, 0.25", loaded[1].GetLast("tint"));
            // The child's repeated "slot" key survives as two values, and GetLast returns the
            // later one, "1".
            Assert.Equal(2, loaded[1].Children[0].Values.Count);
            Assert.Equal("1", loaded[1].Children[0].GetLast("slot"));
        }

        [Fact]
        public void SessionMarkerTellsTheNextSessionHowTheLastEnded()
        {
            string path = Path.Combine(_root, "PluginData", "session.marker");
            // With no marker file yet, the previous session counts as clean.
            var first = new SessionMarker(path);
            Assert.False(first.PreviousSessionUnclean);
            first.BeginSession();
            first.RecordError();
            first.RecordError();

            // The first session was begun and never ended, so a new marker reading the same file
            // sees it as unclean, with both errors counted.
            var crashed = new SessionMarker(path);
            Assert.True(crashed.PreviousSessionUnclean);
            Assert.Equal(2, crashed.PreviousSessionErrorCount);

            crashed.BeginSession();
            for (int i = 0; i < 150; i++) crashed.RecordError();
            // After 150 recorded errors the stored count is capped at 100.
            Assert.Equal(100, new SessionMarker(path).PreviousSessionErrorCount);
            crashed.EndSession();
            Assert.False(new SessionMarker(path).PreviousSessionUnclean);
        }

        /// <summary>
        /// Overriding only Name is enough for Guard to name the feature in its log lines.
        /// </summary>
        private sealed class Failing : Feature
        {
            public override string Name => "Failing";
        }

        [Fact]
        public void GuardLogsEachFailingCallOnceAndSwallowsIt()
        {
            var errors = new List<string>();
            Application.LogCallback record = (message, trace, type) => { if (type == LogType.Error) errors.Add(message); };
            // Error messages are collected from Unity's log, and the handler is removed in finally
            // so later tests do not feed it.
            Application.logMessageReceived += record;
            try
            {
                var feature = new Failing();
                int ran = 0;
                // Three Update failures log one error and a FixedUpdate failure logs another, so
                // "once" means once per feature and method name. None of the exceptions escapes
                // Guard.
                for (int i = 0; i < 3; i++) Features.Guard(feature, "Update", () => throw new InvalidOperationException("boom"));
                Features.Guard(feature, "FixedUpdate", () => throw new InvalidOperationException("boom"));
                // A feature whose calls have failed still has its later calls run.
                Features.Guard(feature, "Load", () => ran++);
                Assert.Equal(1, ran);
                Assert.Equal(2, errors.Count);
                Assert.Contains("Failing: Update failed (logged once)", errors[0]);
            }
            finally
            {
                Application.logMessageReceived -= record;
            }
        }
    }
}
