using System.Collections.Generic;
using System.Linq;
using CtrlV;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class HackTests
{
	static T Hud<T>(string field) => (T)AccessTools.Field(typeof(CvHack), field).GetValue(AccessTools.Field(typeof(CvHack), "instance").GetValue(null));

	static void PressChat()
	{
		SemiFunc.KeysDown.Add(InputKey.Chat);
		Engine.Step();
		SemiFunc.KeysDown.Clear();
	}

	// J10: seen wearing the local player, he mutes their mic and shuts their chat with the HUD up;
	// once he takes another form, unseen, both come back and the HUD fades.
	[Fact]
	public void SeenWearingLocalPlayerLocksMicAndChatUntilFormChanges()
	{
		Host.NewLevel(warmup: 60f);
		CvPlugin.SwitchMin.Value = CvPlugin.SwitchMax.Value = 3f;
		try
		{
			PlayerAvatar me = LevelContent.AddPlayer("Me", new Vector3(0f, 0f, -18f), local: true);
			LevelContent.AddPlayer("Other", new Vector3(3f, 0f, 0f));
			CvAI ai = Host.Spawn(new Vector3(0f, 0f, -5f));
			int crackles = Hud<AudioSource>("audioSource")?.played.Count ?? 0;
			Assert.True(Host.RunUntil(() => CvHack.LocalHacked, 5f));
			Engine.Step();
			Assert.True(Host.Logged("Me is hacked while he wears them"));
			Assert.False(me.voiceChat.recorder.TransmitEnabled);
			Assert.False(me.voiceChat.localVoicePlaybackProcessor.CaptureEnabled);
			Assert.True(Hud<Canvas>("canvas").enabled);
			Assert.Equal("nobody can hear you  ·  chat locked", Hud<TextMeshProUGUI>("sub").text);
			Assert.Equal(crackles + 1, Hud<AudioSource>("audioSource").played.Count);
			PressChat();
			Assert.Equal(ChatManager.ChatState.Inactive, ChatManager.instance.chatState);
			Assert.Equal(MenuManager.MenuClickEffectType.Deny, MenuManager.instance.clicks.Single());
			Assert.Equal(1f, Hud<float>("denyKick"));
			ChatManager.instance.StateSet(ChatManager.ChatState.Active);
			Engine.Step();
			Assert.Equal(ChatManager.ChatState.Inactive, ChatManager.instance.chatState);

			Camera.main.transform.rotation = Quaternion.LookRotation(Vector3.back);
			Assert.True(Host.RunUntil(() => ai.body.source != me, 30f));
			Host.RunUntil(() => false, 0.5f);
			Assert.True(Host.Logged("hack released: he no longer wears them"));
			Assert.True(me.voiceChat.recorder.TransmitEnabled);
			Assert.False(Hud<Canvas>("canvas").enabled);
			PressChat();
			Assert.Equal(ChatManager.ChatState.Active, ChatManager.instance.chatState);
		}
		finally
		{
			CvPlugin.SwitchMin.Value = 70f;
			CvPlugin.SwitchMax.Value = 150f;
		}
	}

	// J10: each setting locks only its own part and names it on the HUD; with both off the player
	// is still listed but nothing is locked or shown.
	[Theory]
	[InlineData(true, false, "nobody can hear you")]
	[InlineData(false, true, "chat locked")]
	[InlineData(false, false, null)]
	public void EachSettingLocksOnlyItsPart(bool mic, bool chat, string sub)
	{
		Host.NewLevel(warmup: 60f);
		CvPlugin.HackMic.Value = mic;
		CvPlugin.HackChat.Value = chat;
		try
		{
			PlayerAvatar me = LevelContent.AddPlayer("Me", new Vector3(0f, 0f, -18f), local: true);
			Host.Spawn(new Vector3(0f, 0f, -5f));
			Assert.True(Host.RunUntil(() => CvHack.LocalHacked, 5f));
			Engine.Step();
			PressChat();
			Assert.Equal(!mic, me.voiceChat.recorder.TransmitEnabled);
			Assert.Equal(chat ? ChatManager.ChatState.Inactive : ChatManager.ChatState.Active, ChatManager.instance.chatState);
			Assert.Equal(sub != null, Hud<Canvas>("canvas") is Canvas c && c.enabled);
			if (sub != null) Assert.Equal(sub, Hud<TextMeshProUGUI>("sub").text);
		}
		finally
		{
			CvPlugin.HackMic.Value = CvPlugin.HackChat.Value = true;
		}
	}

	// J16: a client takes only the master's calls: a sync makes its body wear the worn player and
	// locks its own player when the host lists them; hold and look follow the host's; it reports
	// its camera's gaze to the master.
	[Fact]
	public void ClientMirrorsHostSyncAndReportsGaze()
	{
		Host.NewLevel();
		PhotonNetwork.JoinRoom(asHost: false);
		PlayerAvatar me = LevelContent.AddPlayer("Me", new Vector3(0f, 0f, -18f), local: true);
		PlayerAvatar other = LevelContent.AddPlayer("Other", new Vector3(3f, 0f, 0f));
		PhysGrabObject vase = LevelContent.AddValuable("Valuable Vase", new Vector3(2f, 0f, -4f), 1.5f, 1200f).GetComponent<PhysGrabObject>();
		CvAI ai = Host.Spawn(new Vector3(0f, 0f, -5f));
		Host.RunUntil(() => false, 1f);
		int id = me.photonView.ViewID;
		object[] sync = { id, new[] { id }, (int)CvAI.State.Linger, 60, true };
		ai.photonView.Receive("SyncRPC", sync, new Photon.Realtime.Player(3, false));
		Assert.Null(ai.body.source);

		ai.photonView.Receive("SyncRPC", sync, PhotonNetwork.MasterClient);
		ai.photonView.Receive("HoldRPC", new object[] { vase.GetComponent<PhotonView>().ViewID, Vector3.zero }, PhotonNetwork.MasterClient);
		ai.photonView.Receive("LookRPC", new object[] { 1, other.photonView.ViewID }, PhotonNetwork.MasterClient);
		Engine.Step();
		Assert.Same(me, ai.body.source);
		Assert.Equal(CvAI.State.Linger, ai.currentState);
		Assert.True(ai.body.crouching);
		Assert.Equal(60, ai.body.syncedHealth);
		Assert.True(CvHack.LocalHacked);
		Assert.False(me.voiceChat.recorder.TransmitEnabled);
		Assert.Same(vase, ai.body.held);
		Assert.Same(other, ai.body.lookAt);
		Assert.Equal(vase.transform.position, ai.body.lookPoint);
		Assert.Contains(PhotonNetwork.Sent, s => s.method == "GazeReportRPC" && s.target == RpcTarget.MasterClient && (int)s.args[0] == 2);
	}

	// J16: the host sends its form, state, health, hack and sync to the others, and a client's gaze
	// report counts for that client's player among his watchers.
	[Fact]
	public void HostSendsItsStateAndTakesClientGaze()
	{
		Host.NewLevel();
		PhotonNetwork.JoinRoom(asHost: true);
		LevelContent.AddPlayer("Me", new Vector3(0f, 0f, -18f), local: true);
		PlayerAvatar client = LevelContent.AddPlayer("Client", new Vector3(3f, 0f, 0f));
		var peer = new Photon.Realtime.Player(2, false);
		client.photonView.TransferOwnership(peer);
		CvAI ai = Host.Spawn(new Vector3(0f, 0f, -5f));
		Assert.True(Host.RunUntil(() => ai.hacked.Count > 0, 5f));
		var sent = PhotonNetwork.Sent.Select(s => (s.method, s.target)).ToList();
		Assert.Contains(("WearRPC", RpcTarget.All), sent);
		Assert.Contains(("UpdateStateRPC", RpcTarget.All), sent);
		Assert.Contains(("HackRPC", RpcTarget.All), sent);
		Assert.Contains(("HealthRPC", RpcTarget.Others), sent);
		Assert.Contains(("SyncRPC", RpcTarget.Others), sent);

		ai.photonView.Receive("GazeReportRPC", new object[] { 2 }, peer);
		var watchers = (Dictionary<PlayerAvatar, float>)AccessTools.Field(typeof(CvAI), "watchers").GetValue(ai);
		Assert.True(watchers.ContainsKey(client));
	}
}
