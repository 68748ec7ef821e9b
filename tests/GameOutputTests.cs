/*
 * Checks the game-output controller that points this process's audio at a chosen endpoint through
 * a per-process policy, keeps a backup file of the previous endpoints, and restores them on
 * choosing "game", on dispose, on the next start after a killed run, or not at all when the backup
 * is invalid. Backup gives each test its own audio folder so backups and policies don't collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LethalVoiceRouter.Audio;
using LethalVoiceRouter.Example;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class GameOutputTests
{
    /// <summary>
    /// Reads the endpoints at indexes 0 and 1 for a process; null means no endpoint is set for it.
    /// </summary>
    private static string?[] Endpoints(uint processId)
    {
        using var policy = new WindowsProcessAudioPolicy(processId);
        return [policy.GetEndpoint(0), policy.GetEndpoint(1)];
    }

    /// <summary>
    /// Points the Windows audio stand-in at a fresh folder and gives a backup path in it.
    /// </summary>
    private static string Backup()
    {
        string folder = Directory.CreateTempSubdirectory("lvr-test-").FullName;
        Session.Audio($"{Lobby.SpeakersId}=Speakers;{Lobby.HeadsetId}=Headset", Lobby.SpeakersId, Lobby.HeadsetId);
        Lobby.Setting("LVR_AUDIO_DIR", folder);
        return Path.Combine(folder, "backup");
    }

    [Fact]
    public void GameOutputIsRoutedAndTheOriginalComesBackForGameAndOnQuit()
    {
        var session = new Session(config => config.Bind("GameOutput", "DeviceId", "game").Value = Lobby.HeadsetId);
        uint processId = (uint)Environment.ProcessId;
        string backup = session.Config.ConfigFilePath + ".game-output-backup";
        session.RunUntil(() => session.Lobby.Log.Contains("[Info] Game output routing ready."));
        Assert.Equal([Lobby.HeadsetId, Lobby.HeadsetId], Endpoints(processId));
        // The process had no endpoints before, so each index is saved as an empty line.
        Assert.Equal(["", ""], File.ReadAllLines(backup));

        session.Entry<string>("GameOutput", "DeviceId").Value = "game";
        // Choosing "game" restores the saved state and removes the backup.
        Assert.Equal([null, null], Endpoints(processId));
        Assert.False(File.Exists(backup));

        session.Entry<string>("GameOutput", "DeviceName").Value = "Speakers";
        Assert.Equal([Lobby.SpeakersId, Lobby.SpeakersId], Endpoints(processId));
        // Disposing restores the original endpoints and deletes the backup.
        session.Dispose();
        Assert.Equal([null, null], Endpoints(processId));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void BackupLeftByAKilledRunIsRestoredOnTheNextStart()
    {
        string backup = Backup();
        // Sets index 1 beforehand, so the backup records an empty index 0 and Speakers at index 1.
        using (var policy = new WindowsProcessAudioPolicy(7001)) policy.SetEndpoint(1, Lobby.SpeakersId);
        // The first run routes the game and is killed before it can restore.
        new GameOutputController(7001, backup).Configure(Lobby.HeadsetId);
        Assert.Equal([Lobby.HeadsetId, Lobby.HeadsetId], Endpoints(7001));

        var next = new GameOutputController(7001, backup);
        next.Configure(Lobby.SpeakersId);
        Assert.True(next.Status.Ready);
        next.Dispose();
        Assert.Null(next.RestoreError);
        // The restored state is the one from before the first run, not Speakers at both indexes.
        Assert.Equal([null, Lobby.SpeakersId], Endpoints(7001));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void FailuresAreRetriedAndAnInvalidBackupIsNeverHalfRestored()
    {
        string backup = Backup();
        // Without an audio session yet the policy can't be read; the controller tries again.
        Lobby.Setting("LVR_AUDIO_SESSIONLESS", "1");
        var controller = new GameOutputController(7002, backup);
        controller.Configure(Lobby.HeadsetId);
        Assert.True(controller.Status.Failed);
        Lobby.Setting("LVR_AUDIO_SESSIONLESS", null);
        // Polls up to 50 times at 100 ms, about 5 seconds, for the retry to succeed.
        for (int wait = 0; wait < 50 && !controller.Status.Ready; wait++) Thread.Sleep(100);
        Assert.Equal([Lobby.HeadsetId, Lobby.HeadsetId], Endpoints(7002));

        // Three lines for two endpoints, so the backup is invalid.
        File.WriteAllLines(backup, [Lobby.SpeakersId, "", Lobby.SpeakersId]);
        controller.Configure("game");
        Assert.True(controller.Status.Failed);
        Assert.Contains("invalid", controller.Status.Message);
        controller.Dispose();
        Assert.IsType<InvalidDataException>(controller.RestoreError);
        // Neither index was changed from the backup, and the file is kept.
        Assert.Equal([Lobby.HeadsetId, Lobby.HeadsetId], Endpoints(7002));
        Assert.True(File.Exists(backup));
    }
}
