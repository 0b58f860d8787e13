// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): one process is one peer. The session is
// offline unless a run joins a room as host or as client. PhotonView.RPC runs the [PunRPC] method
// on this peer where the target includes it and records every call in PhotonNetwork.Sent; a client
// run hands the master's calls to PhotonView.Receive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
	public class Player
	{
		public int ActorNumber { get; }
		public bool IsMasterClient { get; }
		public Player(int actor, bool master) { ActorNumber = actor; IsMasterClient = master; }
	}
}

namespace Photon.Pun
{
	public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

	[AttributeUsage(AttributeTargets.Method)]
	public class PunRPC : Attribute { }

	public struct PhotonMessageInfo
	{
		public Player Sender;
		public PhotonView photonView;
		public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
	}

	public static class PhotonNetwork
	{
		public static bool InRoom { get; private set; }
		public static bool OfflineMode { get; set; } = true;
		public static Player LocalPlayer { get; private set; } = new(1, true);
		public static Player MasterClient { get; private set; } = LocalPlayer;
		public static bool IsMasterClient => LocalPlayer == MasterClient;
		/// <summary>Every RPC this peer sent: view, method, target and arguments.</summary>
		public static readonly List<(int view, string method, RpcTarget target, object[] args)> Sent = new();

		/// <summary>Joins a room of this process alone, as its host or as a client of another peer.</summary>
		public static void JoinRoom(bool asHost)
		{
			InRoom = true; OfflineMode = false;
			MasterClient = new Player(1, true);
			LocalPlayer = asHost ? MasterClient : new Player(2, false);
		}
		public static void LeaveRoom()
		{
			InRoom = false; OfflineMode = true;
			LocalPlayer = MasterClient = new Player(1, true);
			Sent.Clear();
		}
	}

	public class MonoBehaviourPun : MonoBehaviour
	{
		public PhotonView photonView => GetComponent<PhotonView>();
	}

	public class PhotonView : MonoBehaviour
	{
		static int nextId = 1000;
		public int ViewID;

		// Every view in the session gets its own number, a spawned copy too.
		private void Awake() => ViewID = ++nextId;
		Player owner;
		/// <summary>The peer the view belongs to: the master's unless handed to another peer.</summary>
		public Player Owner => owner ?? PhotonNetwork.MasterClient;
		public void TransferOwnership(Player newOwner) => owner = newOwner;

		public static PhotonView Find(int id) =>
			UnityEngine.Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == id);

		public void RPC(string method, RpcTarget target, params object[] args)
		{
			PhotonNetwork.Sent.Add((ViewID, method, target, args));
			bool here = target switch
			{
				RpcTarget.Others or RpcTarget.OthersBuffered => false,
				RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
				_ => true,
			};
			if (here) Receive(method, args, PhotonNetwork.LocalPlayer);
		}

		/// <summary>Runs a [PunRPC] method of this view's scripts, as a call from <paramref name="sender"/>.</summary>
		public void Receive(string method, object[] args, Player sender)
		{
			foreach (MonoBehaviour m in GetComponents<MonoBehaviour>())
			{
				MethodInfo mi = m.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (mi == null || mi.GetCustomAttribute<PunRPC>() == null) continue;
				ParameterInfo[] ps = mi.GetParameters();
				object[] call = new object[ps.Length];
				for (int i = 0; i < ps.Length; i++)
					call[i] = i < args.Length ? args[i] : ps[i].ParameterType == typeof(PhotonMessageInfo) ? new PhotonMessageInfo(sender, this) : ps[i].DefaultValue;
				mi.Invoke(m, call);
			}
		}
	}
}
