using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;

/// <summary>
/// Runs per-frame work on a pool of worker threads. Each Run opens stage 0, workers drain setups,
/// then chores, then run methods, and the last worker to finish releases the main thread.
/// </summary>
public class Threading_System 
{
	//Cache of tasks and chores
	private List<Threading_System.Task> tasks = new List<Threading_System.Task>();
	private List<Threading_System.Chore> chores = new List<Threading_System.Chore>();
	/// <summary>
	/// Workers queue actions here; they are invoked on the main thread at the start of the next
	/// Run, after the workers have finished.
	/// </summary>
	private Queue<Action> actionsOnMainThread = new Queue<Action>();

	//Flow controlling wait times
	public EventWaitHandle mainThreadWait = new EventWaitHandle(true, EventResetMode.AutoReset);
	public EventWaitHandle threadWaitStage0 = new EventWaitHandle(false, EventResetMode.ManualReset);
	public EventWaitHandle threadWaitStage1 = new EventWaitHandle(false, EventResetMode.ManualReset);

	//Statistics about the threads
	public int threadCount;
	public Threading_System.Operation[] threads;
	public delegate bool boolFunction();

	//Variables used to control the queue of tasks
	private int taskSetupCounter = 0;
	private int taskRunCounter = 0;
	private int choresCounter = 0;
	private System.Random threadRandom = new System.Random();

	//Create the threads, but does not run them
	public Threading_System(int threadAmount) 
	{
		threadCount = threadAmount;
	}
	
	//Adding a task means you have a method where you setup your chores and
	//a method that is ran if there is a complete stage where no thread have any chores left
	public void AddTask(Threading_System.Task task)
	{
		//Lock a temporary access to the collection of task
		lock (tasks)
		{
			//Only the thead with access to the collection may perform this action,
			//other threads will be waiting until the lock is released and then continue.
			//This method allows no overlapping accesses to the list so there is no variable corruption
			tasks.Add(task);
		}
	}

	//Adding a chore is just a task without a side-effect method
	public void AddChore(Threading_System.Chore chore)
	{
		lock (chores) //See above comment for lock explanation
		{
			chores.Add(chore);
			// choresCounter is how many chores from the front are still eligible. GetNextChore
			// only ever lowers it; nothing here clears the list. The new chore is swapped to the
			// end of the eligible ones, so drained chores behind the counter are not counted again.
			(chores[choresCounter], chores[chores.Count - 1]) = (chores[chores.Count - 1], chores[choresCounter]);
			choresCounter++;
		}
	}

	public void QueueMainThreadAction(Action action)
	{
		lock(actionsOnMainThread)
		{
			actionsOnMainThread.Enqueue(action);
		}
	}

	//Call on application quit and reset thread
	public void KillThreads() 
	{
		//Free the thread lock so we dont fall into a deadlock
		mainThreadWait.Set();

		StopThreads();

		//Clean the memory
		threads = null;
	}
	
	public void StopThreads() 
	{
		if (threads != null) 
		{
			foreach (Threading_System.Operation o in threads) 
			{
				o.StopThread();
			}
		}
	}

	//Kill existing threads and create new ones
	public void ResetThreads() 
	{
		mainThreadWait.Set();

		KillThreads();

		CreateThreads();

		void CreateThreads() 
		{
			//Start new threads with some delay between
			threadCount = Mathf.Clamp(threadCount, 1, 16);
			threads = new Threading_System.Operation[threadCount];
			for (int i = 0; i < threadCount; i++) 
			{
				threads[i] = new Threading_System.Operation(this);
			}
		}
	}
	
	//Run all of the tasks
	public void Run() 
	{
		//Reset the threads if not called already
		if (threads == null) 
		{
			ResetThreads();
		}

		//Wait for threads to finish their job and
		//kill them if they block for too long.
		if (!mainThreadWait.WaitOne(500)) 
		{
			Debug.LogError("Oh no, main thread was blocked by subthreads for way too long!");
			KillThreads();
		}

		// Counters go back to 0 before stage 0 opens, so workers hand out every task again from
		// index 0.
		ResetValues();

		void ResetValues() 
		{
			//reset the pointer at the task queue
			taskSetupCounter = 0;
			taskRunCounter = 0;
		}

		//If there were actions depending on the completion of the tasks
		lock(actionsOnMainThread)
		{
			// The count is read once, so actions queued by the invoked actions themselves wait
			// until the next Run.
			for(int i = 0, count = actionsOnMainThread.Count; i < count; i++)
			{
				actionsOnMainThread.Dequeue().Invoke();
			}
		}

		//Start working on the tasks
		mainThreadWait.Reset();
		threadWaitStage0.Set();
	}

	//This next chunk of methods are in charge of threads queue system


	//get next task to setup
	protected bool GetNextSetup(out Action action) 
	{
		action = null;
		lock (tasks) 
		{
			if (taskSetupCounter >= tasks.Count) 
			{
				return false;
			}
			// The counter advances under the lock, so each setup method goes to exactly one worker
			// per Run.
			action = tasks[taskSetupCounter].setupChoresMethod;
			taskSetupCounter++;
			return true;
		}
	}

	//get next task to run
	protected bool GetNextRun(out Action action) 
	{
		action = null;
		lock (tasks) 
		{
			if (taskRunCounter >= tasks.Count) 
			{
				return false;
			}
			action = tasks[taskRunCounter].runMethod;
			taskRunCounter++;
			return true;
		}
	}

	//get next chore on stack
	protected bool GetNextChore(out Action action) 
	{
		action = null;

		lock (chores)
		{
			// Chores are taken from the end. A chore whose canDoNext returns true is returned
			// again on every call until it returns false; only then does the counter move past it.
			if (choresCounter <= 0) 
			{
				return false;
			}
			//go backwards from the list until a chore can be done
			while (!TryGetChore())
			{
				choresCounter--;
				if (choresCounter <= 0) 
				{
					return false;
				}
			}
			action = chores[choresCounter - 1].doNext;
			return true;
		}
		bool TryGetChore() 
		{
			return chores[choresCounter - 1].canDoNext();
		}
	}
	
	//return the stage shared by all threads, return -1 if they differ or something went wrong
	protected int GetThreadsStage()
	{
		// Read once: KillThreads on the main thread may clear the field while a worker is here.
		Threading_System.Operation[] threads = this.threads;
		if (threads == null) return -1;
		if(threads.Length == 0)
		{
			KillThreads();
			threads = this.threads;
		}
		if (threads == null) 
		{
			return -1;
		}
		for (int i = 0; i < threads.Length; i++) 
		{
			if (threads[i] == null) 
			{
				return -1;
			}
			if (threads[i].stage != threads[0].stage) 
			{
				return -1;
			}
		}
		return threads[0].stage;
	}

	public float GetRandom()
	{
		lock(threadRandom)
		{
			return (float)threadRandom.NextDouble();
		}
	}
	
	/// <summary>
	/// Result is in [min, max). For example, with min 2, max 5 and a roll of 0.5, this gives 3.5.
	/// </summary>
	public float GetRandom(float min, float max)
	{
		return GetRandom() * (max - min) + min;
	}

	//for storing a general task as a C# object
	public class Task 
	{
		public string name;
		public Action setupChoresMethod;
		public Action runMethod;
	}

	//for storing a general chore (or maybe something else)
	public class Chore
	{
		public boolFunction canDoNext;
		public Action doNext;
	}
	
	/// <summary>
	/// One worker thread. Its stage field is read by the other workers to find out who finished
	/// last.
	/// </summary>
	public class Operation 
	{
		public Thread thread;
		public Threading_System master;
		//thread has 2 stages when doing the work, stage 0 and stage 1.
		//If all threads have different stage (Task info and resolving method) they will
		//just keep waiting until the last thread is finished or no more tasks left.
		public int stage;

		//All of the heavy lifting done here
		public void Run() 
		{
			try
			{
			while(true)
			{
				//Reset stage status
				stage = 0;

				//if all threads have reached this point, allow main thread to
				//read that all tasks are done and reset related stuff
				if (master.GetThreadsStage() == 0) 
				{
					master.threadWaitStage0.Reset();
					//notice when we are waiting at task wait gate
					master.threadWaitStage1.Reset();

					//Release main thread from wait loop
					master.mainThreadWait.Set();
				}
				
				//Wait main thread to call out all the threads
				master.threadWaitStage0.WaitOne();

				Action act;
				
				while (master.GetNextSetup(out act))//deal correct tasks so other dont need to
				{
					try
					{
						// Errors are logged so one failing action does not end the worker loop.
						act();
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogError("Thread caught an error: " + e.ToString());
					}
				}

				while (master.GetNextChore(out act))
				{
					try
					{
						act();
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogError("Thread caught an error: " + e.ToString());
					}
				}

				//Perform some actions to resolve the math done to tasks
				while (master.GetNextRun(out act))
				{
					try
					{
						act();
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogError("Thread caught an error: " + e.ToString());
					}
				}

				//if all threads have reached this point, allow the changing of
				//stage which lets main thread to read the entire process is finished
				stage = 1;

				// The last worker to reach stage 1 opens the stage 1 gate, letting every worker
				// loop back to stage 0.
				if (master.GetThreadsStage() == 1) 
				{
					master.threadWaitStage0.Reset();
					master.threadWaitStage1.Set();
				}
				
				//Wait until main thread allows changing back to stage 0
				master.threadWaitStage1.WaitOne();
			}
			}
			catch (ThreadInterruptedException)
			{
				// StopThread's interrupt: the thread ends.
			}
		}
		
		public Operation(Threading_System master)//All setup done here
		{
			//store reference for some variables
			this.master = master;

			//Threads are automatically ran after setup,
			//if you for some reason want to delay that, you may
			//change this slightly
			StartThread();
		}
		
		//goes starts a thread which runs the Run() cycle
		public void StartThread() 
		{
			thread = new Thread(Run);
			// Background, so a worker whose interrupt was swallowed by a chore's catch does not
			// keep the program from ending.
			thread.IsBackground = true;
			// The thread starts from the constructor, so creating an Operation already begins
			// waiting on stage 0.
			thread.Start();
		}

		//This is called by the thread class when
		//threading system is quitting
		public void StopThread() 
		{
			try 
			{
				// Interrupt wakes a thread blocked in WaitOne with ThreadInterruptedException. Run
				// catches it, so the thread ends.
				thread.Interrupt();
				thread = null;
			}
			catch	(Exception e) 
			{
				Debug.LogError(e);
			}
		}
	}
	
};
