using System;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The bubbles list is touched only in PokeAllBubbles. Other threads add through toBeAdded under
/// its lock.
/// </summary>
public class Dude_Bubbles
{
	static List<Bubble> bubbles = new List<Bubble>();
	static List<Dude_Dude> toBeAdded = new List<Dude_Dude>();
	
	public static FastObjectPool<GameObject> pool;

	public static void SetUp()
	{
		Debug.Log("DUDE: Setting up bubble system");

		// The pool callbacks create, activate on take, deactivate on return, and destroy bubble
		// objects.
		pool = new FastObjectPool<GameObject>
		(
			() => MonoBehaviour.Instantiate(Dude_Main.instance.bubblePrefab, Vector3.zero, Quaternion.identity, Dude_Renderer.instance.actorsSceneParent), 
			x => x.SetActive(true), 
			x => x.SetActive(false), 
			x => UnityEngine.Object.Destroy(x)
		);

		//Pre-instantize
		pool.PrewarmPool(100);
	}

	public static void PokeAllBubbles()
	{
		//lock is used because add and deletion before each frame might alter time
		//of the dudes. We prefer managing them with main thread, so this might wait
		//Awake methods of dudes until the task is finished.
		lock(toBeAdded)
		{
			toBeAdded.ForEach(x => bubbles.Add(new Bubble(x)));
			toBeAdded.Clear();
		}

		// After a removal, i and l step back so the next bubble is not skipped.
		for(int i = 0, l = bubbles.Count; i < l; i++)
		{
			Bubble b = bubbles[i];
			if(b.markForDeletion)
			{
				bubbles.RemoveAt(i);
				i--;
				l--;
			}
			else
			{
				b.Poke(Dude_Main.instance.deltaTime);
			}
		}
	}

	public static void AddBubble(Dude_Dude dude)
	{
		lock(toBeAdded)
		{
			toBeAdded.Add(dude);
		}
	}

	protected class Bubble 
	{
		public Transform bubbleTransform;
		public Dude_Dude dude;
		public float lifetime;
		public float size, sizeSpeed, growAccele, dispAccele, maxLifetime;
		public bool markForDeletion;

		//Constructor for setting things up
		public Bubble(Dude_Dude dude)
		{
			bubbleTransform = Dude_Bubbles.pool.TakeFromPool().transform;

			this.dude = dude;
			lifetime = 0f;
			size = 0f;
			sizeSpeed = 0;
			// growAccele is in [0.3, 0.8), shrinking happens at twice that rate, and maxLifetime
			// is in [2, 7) seconds.
			growAccele = 0.30f + Dude_Main.instance.threader.GetRandom() * 0.5f;
			dispAccele = -growAccele * 2;
			maxLifetime = Dude_Main.instance.threader.GetRandom() * 5 + 2f;

			//Set the material property index to random index
			MaterialPropertyBlock properties = new MaterialPropertyBlock();
			MeshRenderer meshRenderer = bubbleTransform.GetComponent<MeshRenderer>();
			meshRenderer.GetPropertyBlock(properties);
			// Range with int arguments excludes the max, so the index is 0 to 4.
			properties.SetInt("_Indx", UnityEngine.Random.Range(0, 5));
			meshRenderer.SetPropertyBlock(properties);
		}

		//Same as Awake/Start, just the order changes where these are called
		public void Poke(float dt)
		{
			float growLimit = 0.5f, maxSize = 1, acceleration;
			lifetime += dt;
			float oldSize = size;
			float oldSpeed = sizeSpeed;

			// The bubble accelerates while its size is below 0.5. Between 0.5 and 1, speed is
			// multiplied by 0.1 each call, which settles it. Once it is dying or past 1, it
			// accelerates negatively until size drops below 0.
			bool dying = (lifetime > maxLifetime || dude == null);
			bool growPhase = (oldSize < growLimit);
			bool dispPhase = (oldSize > growLimit && oldSize <= maxSize);
			acceleration = (!dying && (growPhase || dispPhase)) ? (!dispPhase ? growAccele : 0) : dispAccele;

			sizeSpeed = (oldSpeed + acceleration * dt) * (dispPhase ? 0.1f : 1f);
			size += sizeSpeed * dt;
			bubbleTransform.localScale = Vector3.one * size;

			//Math for the floating effect
			Vector3 pos = dude.pos;

			if(dude.render != null && dude.render.renderWhole != null)
				pos = dude.render.renderWhole.transform.position;

			if(dude != null)
			{
				bubbleTransform.position = pos + Vector3.up * 1.5f;
			}

			//If the size is below zero, it should be deleted
			if (size < 0) 
			{
				// Returns the object to the pool. The list entry is dropped on the next
				// PokeAllBubbles.
				Remove();
			}
		}

		//Remove this object
		public void Remove() 
		{
			//Put back to queue
			Dude_Bubbles.pool.PutBackToPool(bubbleTransform.gameObject);

			//Mark for deletion
			markForDeletion = true;
		}
	}
}
