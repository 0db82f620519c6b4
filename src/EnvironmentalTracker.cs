/*
 * Traces which player caused environmental damage, such as a pushed crate, a falling support or a
 * hazard hit after knockback. Harmony prefixes open a Context stack around game damage calls and
 * record object touches in Graph. PhysicsCauseProbe components pass credit between colliding
 * bodies. QueueDamage turns the active context into a short-lived DamageHint for the victim, and
 * Consume later matches it to the real hit. The owning client sends touches and hints to the other
 * clients over one Photon event, and Receive checks them before storing them. All of this state is
 * cleared on Stop or when the map changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SolbeRel
{
	internal static class EnvironmentalTracker
	{
		internal static readonly EnvironmentalCausality Graph=new EnvironmentalCausality();
		/// <summary>
		/// Hints is keyed by victim playerID, and each list is capped at 12. Displaced maps a
		/// victim to the enemy who last knocked them back. Sent stores the last broadcast time for
		/// each object key.
		/// </summary>
		readonly static Dictionary<int,List<DamageHint>> Hints=new Dictionary<int,List<DamageHint>>();
		readonly static Dictionary<int,Displacement> Displaced=new Dictionary<int,Displacement>();
		readonly static Dictionary<string,double> Sent=new Dictionary<string,double>();
		readonly static Receiver Listener=new Receiver();
		static bool listening;static float nextScan;static int mapId;
		const byte EventCode=179;const string Protocol="zip.killfeed.causes.v1";

		/// <summary>
		/// Enter pushes a frame and Dispose pops it, so nested patched calls see the innermost
		/// source and actor.
		/// </summary>
		internal sealed class Context:IDisposable
		{
			internal Context Previous; internal Player Actor; internal Component Source; internal DeathCause Kind;
			/// <summary>
			/// The frame is popped only if it is on top, so disposing frames out of order leaves
			/// Current unchanged.
			/// </summary>
			public void Dispose(){ if(Current==this) Current=Previous; }
		}
		internal static Context Current;
		internal static void Start(){ if(!listening){PhotonNetwork.AddCallbackTarget(Listener);listening=true;} }
		internal static void Stop(){ if(listening)PhotonNetwork.RemoveCallbackTarget(Listener);listening=false;Clear(); }
		internal static void Clear(){Graph.Clear();Hints.Clear();Displaced.Clear();Sent.Clear();Current=null;}
		internal static Context Enter(Component source, Player actor, DeathCause kind=DeathCause.Unknown){var c=new Context{Previous=Current,Source=source,Actor=actor,Kind=kind};Current=c;return c;}
		internal static Player Actor { get { return Current==null ? null : Current.Actor; } }

		internal static void Tick()
		{
			// The scan runs at most every 0.5 s of unscaled time, because FindObjectsOfType walks
			// the whole scene.
			if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+.5f;
			Map map=MapManager.instance!=null && MapManager.instance.currentMap!=null ? MapManager.instance.currentMap.Map : null;
			// When there is no map the id is 0, so leaving a map also counts as a change and wipes
			// every credit and hint.
			int id=map?map.GetInstanceID():0;if(id!=mapId){mapId=id;Clear();}
			Rigidbody2D[] bodies=UnityEngine.Object.FindObjectsOfType<Rigidbody2D>();
			for(int i=0;i<bodies.Length;i++) Track(bodies[i]);
			foreach(int key in Hints.Keys.ToArray()){Hints[key].RemoveAll(h=>h.Until<CombatTracker.Now);if(Hints[key].Count==0)Hints.Remove(key);}
			foreach(int key in Displaced.Keys.ToArray()) if(Displaced[key].Until<CombatTracker.Now)Displaced.Remove(key);
		}

		internal static PhysicsCauseProbe Track(Rigidbody2D rb)
		{
			// Bodies under a Player, ProjectileHit or Holdable are never tracked, and callers
			// treat the null result as a reason to stop.
			if(!rb || rb.GetComponentInParent<Player>() || rb.GetComponentInParent<ProjectileHit>() || rb.GetComponentInParent<Holdable>()) return null;
			var probe=rb.GetComponent<PhysicsCauseProbe>();
			if(!probe)probe=rb.gameObject.AddComponent<PhysicsCauseProbe>();
			// The key is set only once, so the body keeps its first key even if it is later moved
			// in the hierarchy.
			if(string.IsNullOrEmpty(probe.StableKey))probe.StableKey=RawKey(rb);
			return probe;
		}

		internal static string RawKey(Component source)
		{
			if(!source)return null;
			PhotonView view=source.GetComponent<PhotonView>();
			// Without a network view ID, the key is the path of name#siblingIndex from the object
			// up to and including the first ancestor with a Map. For example, Box at index 5 under
			// Crates at 2 under a Map at 0 gives "Map#0/Crates#2/Box#5".
			if(view && view.ViewID>0)return "view:"+view.ViewID;
			List<string> parts=new List<string>();
			for(Transform t=source.transform;t;t=t.parent)
			{
				parts.Add(t.name+"#"+t.GetSiblingIndex());
				if(t.GetComponent<Map>())break;
			}
			parts.Reverse();return string.Join("/",parts.ToArray());
		}

		internal static string Key(Component source)
		{
			if(!source)return null;
			// Every collider of one body shares its probe key. RawKey is used only when the source
			// has no trackable Rigidbody2D.
			Rigidbody2D rb=source.GetComponentInParent<Rigidbody2D>();
			PhysicsCauseProbe probe=rb ? Track(rb) : null;
			return probe==null ? RawKey(source) : probe.StableKey;
		}

		internal static void Touch(Component source, Player player, DeathCause kind=DeathCause.PhysicsObject, bool broadcast=true)
		{
			if(!source||player==null)return;
			string key=Key(source);Graph.Remember(key,player.playerID,kind,CombatTracker.Now);
			if(broadcast)BroadcastObject(key,player,kind);
		}

		static void BroadcastObject(string key,Player player,DeathCause kind)
		{
			// Only the client that owns the player's view sends touches, and the same key is sent
			// at most once every 0.18 s.
			if(!CanSend || player.data==null || player.data.view==null || !player.data.view.IsMine)return;
			double previous; if(Sent.TryGetValue(key,out previous)&&CombatTracker.Now-previous<.18)return;
			// Receive reads this payload by position: protocol, kind 0, key, player id, cause and
			// network time, six items in all.
			Sent[key]=CombatTracker.Now;Send(new object[]{Protocol,0,key,player.playerID,(int)kind,PhotonNetwork.Time});
		}

		internal static void Transfer(Rigidbody2D from,Rigidbody2D to)
		{
			// Credit never flows onto a body that is part of a player.
			if(!from||!to||from==to||to.GetComponentInParent<Player>())return;
			PhysicsCauseProbe a=Track(from),b=Track(to);if(a==null||b==null)return;
			Graph.Transfer(a.StableKey,b.StableKey,CombatTracker.Now);
		}

		internal static void ObjectHit(Component source,Player player)
		{
			if(!source||player==null||(!source.GetComponentInParent<Rigidbody2D>()&&!source.GetComponentInParent<Damagable>()))return;
			Touch(source,player);
		}

		internal static void ExplosionPush(Explosion source,Player player)
		{
			if(!source||player==null||Mathf.Abs(source.force)<.001f)return;
			// The radius follows |localScale.x| only when scaleRadius is set; for example, range 3
			// with scale 2 gives 6.
			float radius=source.range*(source.scaleRadius?Mathf.Abs(source.transform.localScale.x):1);
			if(radius<=0)return;
			HashSet<int> seen=new HashSet<int>();
			foreach(Collider2D c in Physics2D.OverlapCircleAll(source.transform.position,radius))
			{
				// Colliders on layer 19 and player parts are skipped. The seen set makes a body
				// with several colliders count once, and a body sitting at the blast centre is not
				// credited.
				if(c.gameObject.layer==19||c.GetComponentInParent<Player>())continue;
				Rigidbody2D rb=c.attachedRigidbody;
				if(rb&&seen.Add(rb.GetInstanceID())&&(rb.position-(Vector2)source.transform.position).sqrMagnitude>.0001f)Touch(rb,player);
			}
		}

		internal static List<Rigidbody2D> ReleasedBodies(Component source)
		{
			// Gathers the bodies that may fall once the source goes: its own child bodies, bodies
			// resting on or touching it, and bodies jointed to its Rigidbody2D.
			List<Rigidbody2D> bodies=new List<Rigidbody2D>();if(!source)return bodies;
			bodies.AddRange(source.GetComponentsInChildren<Rigidbody2D>(true));
			Collider2D collider=source.GetComponent<Collider2D>();
			if(collider)
			{
				Bounds b=collider.bounds;
				// The search box is 0.35 wider and 0.5 taller than the collider. A body counts
				// when it is the collider itself, touches it, or has its bottom no more than 0.25
				// below the collider's top.
				Collider2D[] roof=Physics2D.OverlapBoxAll(b.center,(Vector2)b.size+new Vector2(.35f,.5f),0);
				for(int i=0;i<roof.Length;i++)
				{
					Rigidbody2D rb=roof[i].attachedRigidbody;
					if(rb && !rb.GetComponentInParent<Player>() && (roof[i]==collider || roof[i].bounds.min.y>=b.max.y-.25f || roof[i].IsTouching(collider)))bodies.Add(rb);
				}
			}
			Rigidbody2D parent=source.GetComponent<Rigidbody2D>();
			if(parent)foreach(Joint2D joint in UnityEngine.Object.FindObjectsOfType<Joint2D>())if(joint.connectedBody==parent&&joint.attachedRigidbody)bodies.Add(joint.attachedRigidbody);
			// Probes and keys are created now, while the bodies still sit in their original
			// places, so Release finds the same keys.
			foreach(Rigidbody2D body in bodies)Track(body);
			return bodies.Distinct().ToList();
		}

		internal static void Release(Component source,List<Rigidbody2D> bodies)
		{
			// Nothing happens unless the broken source still holds live credit.
			string key=Key(source);CauseCredit credit=Graph.Get(key,CombatTracker.Now);if(credit==null)return;
			foreach(Rigidbody2D body in bodies)
			{
				PhysicsCauseProbe probe=Track(body);
				if(probe==null)continue;
				// When a body shares the source's key, its credit is rewritten as a chain reaction
				// with the same start and expiry. Other bodies receive it through Transfer, which
				// also marks it as a chain reaction.
				if(probe.StableKey==key)Graph.Remember(key,credit.PlayerId,DeathCause.ChainReaction,credit.Started,credit.Expires-credit.Started);
				else Graph.Transfer(key,probe.StableKey,CombatTracker.Now);
			}
		}

		sealed class Displacement { internal int Actor; internal double Until; }
		internal static void Displace(Player victim,Player player,Vector2 force)
		{
			// Only a push with magnitude at least 1 from an enemy counts, and the victim stays
			// marked for 3 s.
			if(!victim||player==null||force.sqrMagnitude<1f||!CombatTracker.Ledger.IsEnemy(player.playerID,victim.playerID))return;
			Displaced[victim.playerID]=new Displacement{Actor=player.playerID,Until=CombatTracker.Now+3};
		}

		internal sealed class DamageHint
		{
			internal int Actor=-1;internal DeathCause Kind;internal double Until;internal Vector2 Position;internal float Magnitude;internal string Subject;
		}

		static int RecentDisplacer(Player victim)
		{
			// Once the displacement mark has expired, it asks the ledger for a recent hostile hit,
			// passing a span of 3.
			Displacement d;if(Displaced.TryGetValue(victim.playerID,out d)&&d.Until>=CombatTracker.Now)return d.Actor;
			return CombatTracker.Ledger.LatestHostileHit(victim.playerID,CombatTracker.Now,3,false);
		}

		internal static void QueueDamage(HealthHandler health,Vector2 damage,Vector2 position)
		{
			// Damage is queued only inside a patched call whose context has a known kind.
			if(Current==null || Current.Kind==DeathCause.Unknown || !health)return;
			Player victim=health.GetComponent<Player>(); if(!victim)return;
			var cause=Current.Kind;int actor=Current.Actor==null?-1:Current.Actor.playerID;
			CauseCredit credit=Graph.Get(Key(Current.Source),CombatTracker.Now);
			// Credit on the source object takes priority over the context actor, and a
			// chain-reaction credit also changes the cause.
			if(credit!=null){actor=credit.PlayerId;if(credit.Kind==DeathCause.ChainReaction)cause=DeathCause.ChainReaction;}
			// Hazard damage with no known actor goes to whoever recently knocked the victim back.
			if(actor<0 && cause==DeathCause.Hazard)actor=RecentDisplacer(victim);
			DamageHint hint=new DamageHint{Actor=actor,Kind=cause,Until=CombatTracker.Now+1,Position=position,Magnitude=damage.magnitude,Subject=Key(Current.Source)};
			PutHint(victim.playerID,hint);
			// The victim's owner sends the ten-item kind 1 payload; its own copy was already
			// stored by PutHint.
			if(CanSend && victim.data.view!=null && victim.data.view.IsMine)Send(new object[]{Protocol,1,victim.playerID,actor,(int)cause,position.x,position.y,damage.magnitude,hint.Subject??"",PhotonNetwork.Time});
		}

		static void PutHint(int victim,DamageHint hint)
		{
			List<DamageHint> hints;if(!Hints.TryGetValue(victim,out hints))Hints[victim]=hints=new List<DamageHint>();
			// Beyond 12 hints, the oldest is dropped.
			hints.Add(hint);if(hints.Count>12)hints.RemoveAt(0);
		}

		/// <summary>
		/// Returns the oldest live hint that fits this hit and removes it, so each hint is used
		/// once.
		/// </summary>
		internal static DamageHint Consume(Player victim,Player nativeAttacker,Vector2 damage,Vector2 position)
		{
			List<DamageHint> hints;if(!victim||!Hints.TryGetValue(victim.playerID,out hints))return null;
			for(int i=0;i<hints.Count;i++)
			{
				DamageHint h=hints[i];
				// Position must be within 0.4 and magnitude within max(0.2, 2.5%); for a 20 damage
				// hint the tolerance is 0.5.
				if(h.Until<CombatTracker.Now||Vector2.Distance(h.Position,position)>.4f||Mathf.Abs(h.Magnitude-damage.magnitude)>Mathf.Max(.2f,h.Magnitude*.025f))continue;
				// A hint that names a different attacker than the game's own is skipped.
				if(nativeAttacker && h.Actor>=0 && nativeAttacker.playerID!=h.Actor)continue;
				if(h.Actor<0)
				{
					// An unresolved actor gets one more chance from the subject's current credit.
					CauseCredit c=Graph.Get(h.Subject,CombatTracker.Now);
					if(c!=null){h.Actor=c.PlayerId;if(c.Kind==DeathCause.ChainReaction)h.Kind=DeathCause.ChainReaction;}
				}
				hints.RemoveAt(i);return h;
			}
			return null;
		}

		static bool CanSend{get{return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;}}
		/// <summary>
		/// Receivers is Others, so senders never get their own events back.
		/// </summary>
		static void Send(object[] data){PhotonNetwork.RaiseEvent(EventCode,data,new RaiseEventOptions{Receivers=ReceiverGroup.Others},SendOptions.SendReliable);}

		static void Receive(EventData e)
		{
			if(e.Code!=EventCode)return;
			// The event is ignored unless it has this code, is an object array of at least six
			// items, and starts with the protocol string.
			var data=e.CustomData as object[];if(data==null||data.Length<6||!(data[0] is string)||(string)data[0]!=Protocol)return;
			// Badly typed or out-of-range fields throw cast, format or overflow errors, which are
			// caught below, and the event is dropped.
			try{
				int kind=Convert.ToInt32(data[1]);
				if(kind==0&&data.Length==6)
				{
					string key=data[2] as string;int actor=Convert.ToInt32(data[3]);Player p=KillfeedHud.Find(actor);
					// The sender must own the named player's view, the timestamp must be within 2
					// s of network time, and the key must be at most 1024 characters long.
					if(key==null||key.Length>1024||p==null||p.data.view.OwnerActorNr!=e.Sender||Math.Abs(PhotonNetwork.Time-Convert.ToDouble(data[5]))>2)return;
					// Remote touches may claim only PhysicsObject or ChainReaction causes.
					int c=Convert.ToInt32(data[4]);if(c!=(int)DeathCause.PhysicsObject&&c!=(int)DeathCause.ChainReaction)return;
					Graph.Remember(key,actor,(DeathCause)c,CombatTracker.Now);
				}
				else if(kind==1&&data.Length==10)
				{
					int victim=Convert.ToInt32(data[2]);Player p=KillfeedHud.Find(victim);if(p==null||p.data.view.OwnerActorNr!=e.Sender||Math.Abs(PhotonNetwork.Time-Convert.ToDouble(data[9]))>2)return;
					// The cause must be a defined DeathCause whose value is at least Hazard.
					int c=Convert.ToInt32(data[4]);if(c<(int)DeathCause.Hazard||!Enum.IsDefined(typeof(DeathCause),c))return;
					float x=Convert.ToSingle(data[5]),y=Convert.ToSingle(data[6]),m=Convert.ToSingle(data[7]);if(float.IsNaN(x)||float.IsInfinity(x)||float.IsNaN(y)||float.IsInfinity(y)||float.IsNaN(m)||float.IsInfinity(m)||m<0)return;
					string subject=data[8] as string;if(subject==null||subject.Length>1024)return;
					PutHint(victim,new DamageHint{Actor=Convert.ToInt32(data[3]),Kind=(DeathCause)c,Position=new Vector2(x,y),Magnitude=m,Until=CombatTracker.Now+1,Subject=subject});
				}
			}catch(InvalidCastException){}catch(FormatException){}catch(OverflowException){}
		}

		sealed class Receiver:IOnEventCallback{public void OnEvent(EventData e){Receive(e);}}
	}

	/// <summary>
	/// Added to each tracked body; it holds the body's key and passes credit on collisions.
	/// </summary>
	internal sealed class PhysicsCauseProbe:MonoBehaviour
	{
		internal string StableKey;
		internal Vector2 BeforeVelocity;
		Rigidbody2D body;float rest;CauseCredit seen;

		void Awake(){body=GetComponent<Rigidbody2D>();if(string.IsNullOrEmpty(StableKey))StableKey=EnvironmentalTracker.RawKey(this);}
		void FixedUpdate()
		{
			// BeforeVelocity is saved in FixedUpdate, before the physics step and its collision
			// callbacks, so Contact compares speeds from before the impact.
			if(!body)return;BeforeVelocity=body.velocity;
			CauseCredit live=EnvironmentalTracker.Graph.Get(StableKey,CombatTracker.Now);
			// When a different credit object appears, the rest timer starts over.
			if(!ReferenceEquals(live,seen)){rest=0;seen=live;}
			if(body.velocity.sqrMagnitude<.04f&&Mathf.Abs(body.angularVelocity)<2)rest+=Time.fixedDeltaTime;else rest=0;
			// A body slower than 0.2 with angular speed under 2 for more than 1.5 s loses its
			// credit.
			if(rest>1.5f)EnvironmentalTracker.Graph.Forget(StableKey);
		}
		void OnCollisionEnter2D(Collision2D collision){Contact(collision);}
		/// <summary>
		/// A lasting contact counts only while the squared relative speed is above 0.5.
		/// </summary>
		void OnCollisionStay2D(Collision2D collision){if(collision.relativeVelocity.sqrMagnitude>.5f)Contact(collision);}
		void Contact(Collision2D collision)
		{
			if(!body || collision.relativeVelocity.sqrMagnitude<.25f)return;
			Rigidbody2D other=collision.rigidbody==body?collision.otherRigidbody:collision.rigidbody;
			if(!other || other==body)return;
			PhysicsCauseProbe probe=EnvironmentalTracker.Track(other);
			if(probe==null)return;
			// Contact is ignored unless at least one of the two bodies has credit.
			if(EnvironmentalTracker.Graph.Get(StableKey,CombatTracker.Now)==null && EnvironmentalTracker.Graph.Get(probe.StableKey,CombatTracker.Now)==null)return;
			// Mass times squared speed is compared with a 5% margin. For example, 2 against 1.95
			// moves nothing because 1.95×1.05=2.0475, while the same 2 against 1.9 passes credit
			// from this body, because 1.9×1.05=1.995 < 2.
			float mine=BeforeVelocity.sqrMagnitude*body.mass,theirs=probe.BeforeVelocity.sqrMagnitude*other.mass;
			if(mine>theirs*1.05f&&mine>.1f)EnvironmentalTracker.Transfer(body,other);
			else if(theirs>mine*1.05f&&theirs>.1f)EnvironmentalTracker.Transfer(other,body);
		}
	}

	/// <summary>
	/// Uses the asker's player, or the current context actor when there is no asker.
	/// </summary>
	[HarmonyPatch(typeof(NetworkPhysicsObject),"BulletPush")]
	static class TrackBulletPush{static void Prefix(NetworkPhysicsObject __instance,Vector2 force,CharacterData asker){Player p=asker?asker.player:EnvironmentalTracker.Actor;if(force.sqrMagnitude>.01f&&p)EnvironmentalTracker.Touch(__instance,p);}}
	/// <summary>
	/// Only the local owner's walking push with real input counts.
	/// </summary>
	[HarmonyPatch(typeof(NetworkPhysicsObject),"Push")]
	static class TrackWalkingPush{static void Prefix(NetworkPhysicsObject __instance,CharacterData data){if(data!=null&&data.view.IsMine&&data.input.direction.sqrMagnitude>.05f)EnvironmentalTracker.Touch(__instance,data.player);}}
	/// <summary>
	/// The context has no actor, so QueueDamage takes the crate's credit from Graph. The Finalizer
	/// pops the context even when the call throws, then rethrows the exception.
	/// </summary>
	[HarmonyPatch(typeof(NetworkPhysicsObject),"OnPlayerCollision")]
	static class TrackCrateDamage{static void Prefix(NetworkPhysicsObject __instance,out EnvironmentalTracker.Context __state){__state=EnvironmentalTracker.Enter(__instance,null,DeathCause.PhysicsObject);}static Exception Finalizer(EnvironmentalTracker.Context __state,Exception __exception){if(__state!=null)__state.Dispose();return __exception;}}
	/// <summary>
	/// The source's own kind is used when known. An owner with no kind gives Unknown, which
	/// QueueDamage ignores, and neither gives Hazard.
	/// </summary>
	[HarmonyPatch(typeof(DamageBox),"Collide")]
	static class TrackHazardDamage{static void Prefix(DamageBox __instance,out EnvironmentalTracker.Context __state){Player owner=NativeEffectSources.Owner(__instance);var kind=NativeEffectSources.Kind(__instance);__state=EnvironmentalTracker.Enter(__instance,owner,kind!=DeathCause.Unknown?kind:owner!=null?DeathCause.Unknown:DeathCause.Hazard);}static Exception Finalizer(EnvironmentalTracker.Context __state,Exception __exception){if(__state!=null)__state.Dispose();return __exception;}}
	/// <summary>
	/// The pushed bodies are credited to the actor of the context opened for this explosion.
	/// </summary>
	[HarmonyPatch(typeof(Explosion),"Explode")]
	static class TrackExplosionPush{static void Prefix(Explosion __instance,out EnvironmentalTracker.Context __state){__state=NativeEffectSources.Enter(__instance);EnvironmentalTracker.ExplosionPush(__instance,__state.Actor);}static Exception Finalizer(EnvironmentalTracker.Context __state,Exception __exception){if(__state!=null)__state.Dispose();return __exception;}}
	[HarmonyPatch(typeof(HealthHandler),"CallTakeDamage")]
	static class TrackWorldDamagePacket{static void Prefix(HealthHandler __instance,Vector2 damage,Vector2 position){EnvironmentalTracker.QueueDamage(__instance,damage,position);}}
	/// <summary>
	/// Knockback counts only when it ignores blocking or the victim is not blocking.
	/// </summary>
	[HarmonyPatch(typeof(HealthHandler),"CallTakeForce")]
	static class TrackWorldKnockback{static void Prefix(HealthHandler __instance,Vector2 force,bool ignoreBlock){CharacterData data=__instance.GetComponent<CharacterData>();if(data!=null&&(ignoreBlock||!data.block.IsBlocking()))EnvironmentalTracker.Displace(data.player,EnvironmentalTracker.Actor,force);}}
	[HarmonyPatch(typeof(LineRangeEffect),"Update")]
	static class TrackShockwavePush{static void Prefix(LineRangeEffect __instance,out EnvironmentalTracker.Context __state){__state=NativeEffectSources.Enter(__instance);}static Exception Finalizer(EnvironmentalTracker.Context __state,Exception __exception){if(__state!=null)__state.Dispose();return __exception;}}
	[HarmonyPatch(typeof(DamagableEvent),"DoDamage")]
	static class TrackBreakableSource{static void Prefix(DamagableEvent __instance,Player damagingPlayer){if(!__instance.dead&&!__instance.disabled&&damagingPlayer)EnvironmentalTracker.ObjectHit(__instance,damagingPlayer);}}
	[HarmonyPatch(typeof(DamagableEvent),"Die")]
	static class TrackReleasedSupport
	{
		/// <summary>
		/// Bodies are gathered before Die runs, and only for an object that was not already dead or
		/// disabled.
		/// </summary>
		static void Prefix(DamagableEvent __instance,out List<Rigidbody2D> __state){__state=__instance.dead||__instance.disabled?null:EnvironmentalTracker.ReleasedBodies(__instance);}
		/// <summary>
		/// Credit moves only if Die really left the object dead.
		/// </summary>
		static void Postfix(DamagableEvent __instance,List<Rigidbody2D> __state){if(__state!=null&&__instance.dead)EnvironmentalTracker.Release(__instance,__state);}
	}
	[HarmonyPatch(typeof(Destructible),"TakeDamage",new Type[]{typeof(Vector2),typeof(Vector2),typeof(GameObject),typeof(Player),typeof(bool),typeof(bool)})]
	static class TrackNativeDestructible
	{
		static void Prefix(Destructible __instance,Vector2 damage,Player damagingPlayer,out List<Rigidbody2D> __state)
		{
			// Damage below the threshold neither credits nor releases anything.
			__state=null;if(damage.magnitude<__instance.threshold)return;
			if(damagingPlayer)EnvironmentalTracker.ObjectHit(__instance,damagingPlayer);
			__state=EnvironmentalTracker.ReleasedBodies(__instance);
		}
		// Release runs only if the damage deactivated the object.
		static void Postfix(Destructible __instance,List<Rigidbody2D> __state){if(__state!=null&&!__instance.gameObject.activeSelf)EnvironmentalTracker.Release(__instance,__state);}
	}
}
