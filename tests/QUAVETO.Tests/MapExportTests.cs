/*
 * Turns on the Chronicle SaveMap setting for one using block and adds a pin near the player. It
 * then saves the profile and reads the map.json and map.jpg written under the config folder for
 * this world. The JSON's pins, bounds and size are checked against the pin, the player's position
 * and the picture. The pin is removed in finally.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The map of the world as the player explored it, with its pins, is written for the guide when the profile is saved.
    [Collection("mod")]
    public class MapExportTests
    {
        public MapExportTests() => Started.Ensure();

        [Fact]
        public void SavingTheProfileWritesTheExploredMapAndItsPins()
        {
            string folder = Path.Combine(Paths.ConfigPath, "QUAVETO-Map", Chronicle.SafeName(ZNet.instance.GetWorldName()));
            // Any old export is removed first, so only a file written by this save can pass.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            var at = Player.m_localPlayer.transform.position;
            var pin = Minimap.instance.AddPin(at + new Vector3(30f, 0f, 20f), Minimap.PinType.Boss, "Quaveto camp");
            try
            {
                using (TestWorld.SetUntilDisposed("Chronicle", "SaveMap", true))
                {
                    // The player stands in the world a frame, so the map opens around him; then the game saves.
                    Host.World.Step();
                    Game.instance.SavePlayerProfile(false);
                    string json = Path.Combine(folder, "map.json");
                    // The file appears some time after the save call, so the test waits up to 400
                    // times 25 ms, ten seconds, before reading it.
                    for (int i = 0; i < 400 && !File.Exists(json); i++) Thread.Sleep(25);

                    var map = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
                    Assert.Contains(map.GetProperty("pins").EnumerateArray(), p => p.GetProperty("n").GetString() == "Quaveto camp");
                    var frame = map.GetProperty("bounds");
                    // The player's position must lie between x0 and x1 and between z0 and z1,
                    // since the map opened around him.
                    Assert.InRange(at.x, frame.GetProperty("x0").GetSingle(), frame.GetProperty("x1").GetSingle());
                    Assert.InRange(at.z, frame.GetProperty("z0").GetSingle(), frame.GetProperty("z1").GetSingle());
                    using var picture = SkiaSharp.SKCodec.Create(Path.Combine(folder, "map.jpg"));
                    Assert.Equal(SkiaSharp.SKEncodedImageFormat.Jpeg, picture.EncodedFormat);
                    // The picture's pixel size must match the w and h stored in the JSON.
                    Assert.Equal(map.GetProperty("w").GetInt32(), picture.Info.Width);
                    Assert.Equal(map.GetProperty("h").GetInt32(), picture.Info.Height);
                }
            }
            finally
            {
                Minimap.instance.RemovePin(pin);
            }
        }
    }
}
