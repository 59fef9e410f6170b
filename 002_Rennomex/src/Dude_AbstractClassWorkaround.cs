/*
 * Turns Dude_Task.Task objects into delimited strings and back, so tasks of different subclasses
 * can be stored as a string list. ConvertTasksToString writes each task's type tag and then its
 * fields through the Add overloads, each appending a value and '|'. ConvertStringToTask splits on
 * '|' and reads the fields back through the Set overloads, which advance a shared index. The two
 * sides agree only because each task type writes and reads its fields in the same order.
 */
using UnityEngine.Events;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
//Only reason these are here because abstract class serialization
//are broken and need a custom type to serialize it

public class Dude_AbstractClassWorkaround
{
	/// <summary>
	/// Separators from outer to inner: fields, list items, animation fields, and an animation's
	/// next entries. Each must be one character, because the reader turns it into a char with
	/// char.Parse.
	/// </summary>
	static string split = "|", arraySplit = "/", subArraySplit = "*", subSubArraySplit = ";";
	
	static void Add(ref string t, float x) { t += x.ToString() + split; } 
	static void Add(ref string t, int x) { t += x.ToString() + split; } 
	static void Add(ref string t, string x) { t += x + split; } 
	static void Add(ref string t, bool x) { t += x.ToString() + split; } 
	/// <summary>
	/// Writes each item followed by separator, so [a, b] becomes "a/b/|". With addSplitter false
	/// the '|' is left off, so the list can sit inside an animation entry.
	/// </summary>
	static void Add(ref string t, List<string> x, string separator = null, bool addSplitter = true) 
	{ 
		separator = separator ?? arraySplit;
		//add new array as string separated'ish by condition
		string joined = ""; 
		// A null list still writes an empty field, which the reader turns into an empty list.
		if (x != null) { x.ForEach(y => { joined += y + separator; }); } 
		t += joined + (addSplitter ? split : ""); 
	} 
	/// <summary>
	/// Each animation becomes name*x*y*z*rot*top*bot*time*next followed by '/'. For example, one
	/// anim with next [a] gives "walk*1*0*2*90*t*b*3*a;/|", and the whole list is one '|' field.
	/// </summary>
	static void Add(ref string t, List<Dude_Task.AnimationTask.Anim> x)
	{
		//custom add because this is a nested type
		string serialized = "";
		try
		{
			foreach (Dude_Task.AnimationTask.Anim anim in x)
			{
				//make sure its not empty before serializing
				if (anim != null)
				{
					// Null entries are skipped, so they do not survive the round trip.
					serialized += anim.name + subArraySplit;
					serialized += anim.pos.x.ToString() + subArraySplit;
					serialized += anim.pos.y.ToString() + subArraySplit;
					serialized += anim.pos.z.ToString() + subArraySplit;
					serialized += anim.rot.ToString() + subArraySplit;
					serialized += anim.topAnim + subArraySplit;
					serialized += anim.botAnim + subArraySplit;
					serialized += anim.time.ToString() + subArraySplit;
					Add(ref serialized, anim.next, subSubArraySplit, false);
					serialized += arraySplit;
				}
			}
		}
		catch
		{
			// On failure, such as a null list, the partial text is still closed with '|' below, so
			// the field count stays aligned for the reader.
			Debug.Log("Error");
		}

		//end the object
		t += serialized + split;
	}

	//You can then use these to convert tasks to strings
	//and then reverse back to original tasks
	public static List<string> ConvertTasksToString(List<Dude_Task.Task> tasks)
	{
		List<string> tasksAsStrings = new List<string>();

		//For each task, take their type and their specific variables
		//to convert them to string and store it
		//Size doesn't matter since it doesn't need to be read by human eye
		foreach (Dude_Task.Task t in tasks)
		{
			//always start with the task type then split them in ascii chracter
			string s = t.GetType() + split;

			// GetType here returns a string tag, which is also written first. A task whose tag
			// matches no branch is written as the tag alone and is dropped when read back.
			if (t.GetType() == "Class") 
			{
				Dude_Task.ClassTask task = t as Dude_Task.ClassTask;
				Add(ref s, task.capacity);
				Add(ref s, task.isPriority);
				Add(ref s, task.id);
				Add(ref s, task.weight);
				Add(ref s, task.name);
				Add(ref s, task.range);
				Add(ref s, task.taskTopAnimations);
				Add(ref s, task.taskBotAnimations);
				// Class tasks write nearbySeatRange before societyIndex, while Line and Circle
				// write societyIndex and then minTime and maxTime. The Set calls below mirror each
				// order.
				Add(ref s, task.nearbySeatRange);
				Add(ref s, task.societyIndex);
			}
			else if (t.GetType() == "Line") 
			{
				Dude_Task.LineTask task = t as Dude_Task.LineTask;
				Add(ref s, task.capacity);
				Add(ref s, task.isPriority);
				Add(ref s, task.id);
				Add(ref s, task.weight);
				Add(ref s, task.name);
				Add(ref s, task.range);
				Add(ref s, task.taskTopAnimations);
				Add(ref s, task.taskBotAnimations);
				Add(ref s, task.societyIndex);
				Add(ref s, task.minTime);
				Add(ref s, task.maxTime);
			}
			else if (t.GetType() == "Circle") 
			{
				Dude_Task.CircleTask task = t as Dude_Task.CircleTask;
				Add(ref s, task.capacity);
				Add(ref s, task.isPriority);
				Add(ref s, task.id);
				Add(ref s, task.weight);
				Add(ref s, task.name);
				Add(ref s, task.range);
				Add(ref s, task.taskTopAnimations);
				Add(ref s, task.taskBotAnimations);
				Add(ref s, task.societyIndex);
				Add(ref s, task.minTime);
				Add(ref s, task.maxTime);
			}
			else if (t.GetType() == "Spawn") 
			{
				// Spawn and Leave tasks store no societyIndex; the reader sets it to -1.
				Dude_Task.SpawnTask task = t as Dude_Task.SpawnTask;
				Add(ref s, task.minSpawnDudeAmount);
				Add(ref s, task.maxSpawnDudeAmount);
				Add(ref s, task.name);
			}
			else if (t.GetType() == "Leave") 
			{
				Dude_Task.LeaveTask task = t as Dude_Task.LeaveTask;
				Add(ref s, task.name);
			}
			else if (t.GetType() == "Animation") 
			{
				Dude_Task.AnimationTask task = t as Dude_Task.AnimationTask;
				Add(ref s, task.capacity);
				Add(ref s, task.isPriority);
				Add(ref s, task.id);
				Add(ref s, task.weight);
				Add(ref s, task.name);
				Add(ref s, task.range);
				Add(ref s, task.societyIndex);
				// The animation list goes last, after societyIndex, as a single '|' field.
				Add(ref s, task.animations);
			}

			tasksAsStrings.Add(s);
		}

		return tasksAsStrings;
	}

	/// <summary>
	/// Each Set reads p[i] into y and then advances i, so consecutive calls walk the fields in the
	/// order they were written.
	/// </summary>
	static void Set(ref int i, ref string[] p, ref float y)					{ y = float.Parse(p[i]); i++; }
	static void Set(ref int i, ref string[] p, ref int y)					{ y = int.Parse(p[i]); i++; }
	static void Set(ref int i, ref string[] p, ref string y)				{ y = p[i]; i++; }
	/// <summary>
	/// Matches bool.ToString's "True" or "False" without regard to case; any other text reads as
	/// false.
	/// </summary>
	static void Set(ref int i, ref string[] p, ref bool y)					{ y = p[i].ToLower() == "true"; i++; }	
	/// <summary>
	/// Empty entries are dropped because the writer leaves a separator after the last item: "a/b/"
	/// splits into a, b and an empty string.
	/// </summary>
	static void Set(ref int i, ref string[] p, ref List<string> y)			{ y = p[i].Split(char.Parse(arraySplit)).Where(x => { return x != ""; }).ToList(); i++; }
	static void Set(ref int i, ref string[] p, ref List<Dude_Task.AnimationTask.Anim> y)
	{
		try
		{
			//deserialize data as list of animations
			foreach (string anim in p[i].Split(char.Parse(arraySplit)))
			{
				//make sure there is no empty ata
				if (anim != "")
				{
					// The '/' after the last animation yields an empty piece, which the check
					// above skips.
					Dude_Task.AnimationTask.Anim newAnim = new Dude_Task.AnimationTask.Anim();

					var splits = anim.Split(char.Parse(subArraySplit));
					//now go through anim data's variables
					newAnim.name =			splits[0];
					newAnim.pos = new Vector3(float.Parse(splits[1]), float.Parse(splits[2]), float.Parse(splits[3]));
					newAnim.rot =			float.Parse(splits[4]);
					newAnim.topAnim =		splits[5];
					newAnim.botAnim =		splits[6];
					newAnim.time =			float.Parse(splits[7]);
					// The next list was written with ';' and no '|', so "a;" gives [a].
					newAnim.next =			splits[8].Split(char.Parse(subSubArraySplit)).Where(x => { return x != ""; }).ToList();

					//add to
					y.Add(newAnim);
				}
			}
		}
		catch
		{
			Debug.Log("Error");
		}

		// i advances even when parsing threw, so the index still moves past this field.
		i++;
	}

	//and serialized back to tasks
	public static List<Dude_Task.Task> ConvertStringToTask(List<string> taskStrings)
	{
		List<Dude_Task.Task> tasks = new List<Dude_Task.Task>();
		
		// A failure in any task ends the loop. Tasks parsed before it stay in the list and are
		// returned, and the remaining strings are skipped.
		try
		{
			foreach (string taskString in taskStrings)
			{
				// The trailing '|' yields an empty last element: "Leave|exit|" splits into Leave,
				// exit and an empty string, and only the first two are read.
				var parameters = taskString.Split(char.Parse(split));
				//start iterating from index one because index zero is task type
				int i = 1;

				if (parameters[0] == "Class")
				{
					Dude_Task.ClassTask t = new Dude_Task.ClassTask();
					Set(ref i, ref parameters, ref t.capacity);
					Set(ref i, ref parameters, ref t.isPriority);
					Set(ref i, ref parameters, ref t.id);
					Set(ref i, ref parameters, ref t.weight);
					Set(ref i, ref parameters, ref t.name);
					Set(ref i, ref parameters, ref t.range);
					Set(ref i, ref parameters, ref t.taskTopAnimations);
					Set(ref i, ref parameters, ref t.taskBotAnimations);
					Set(ref i, ref parameters, ref t.nearbySeatRange);
					Set(ref i, ref parameters, ref t.societyIndex);
					tasks.Add(t);
				}
				if (parameters[0] == "Circle")
				{
					Dude_Task.CircleTask t = new Dude_Task.CircleTask();
					Set(ref i, ref parameters, ref t.capacity);
					Set(ref i, ref parameters, ref t.isPriority);
					Set(ref i, ref parameters, ref t.id);
					Set(ref i, ref parameters, ref t.weight);
					Set(ref i, ref parameters, ref t.name);
					Set(ref i, ref parameters, ref t.range);
					Set(ref i, ref parameters, ref t.taskTopAnimations);
					Set(ref i, ref parameters, ref t.taskBotAnimations);
					Set(ref i, ref parameters, ref t.societyIndex);
					Set(ref i, ref parameters, ref t.minTime);
					Set(ref i, ref parameters, ref t.maxTime);
					tasks.Add(t);
				}
				if (parameters[0] == "Line")
				{
					Dude_Task.LineTask t = new Dude_Task.LineTask();
					Set(ref i, ref parameters, ref t.capacity);
					Set(ref i, ref parameters, ref t.isPriority);
					Set(ref i, ref parameters, ref t.id);
					Set(ref i, ref parameters, ref t.weight);
					Set(ref i, ref parameters, ref t.name);
					Set(ref i, ref parameters, ref t.range);
					Set(ref i, ref parameters, ref t.taskTopAnimations);
					Set(ref i, ref parameters, ref t.taskBotAnimations);
					Set(ref i, ref parameters, ref t.societyIndex);
					Set(ref i, ref parameters, ref t.minTime);
					Set(ref i, ref parameters, ref t.maxTime);
					tasks.Add(t);
				}
				if (parameters[0] == "Spawn")
				{
					Dude_Task.SpawnTask t = new Dude_Task.SpawnTask();
					Set(ref i, ref parameters, ref t.minSpawnDudeAmount);
					Set(ref i, ref parameters, ref t.maxSpawnDudeAmount);
					Set(ref i, ref parameters, ref t.name);
					t.societyIndex = -1;
					tasks.Add(t);
				}
				if (parameters[0] == "Leave")
				{
					Dude_Task.LeaveTask t = new Dude_Task.LeaveTask();
					Set(ref i, ref parameters, ref t.name);
					t.societyIndex = -1;
					tasks.Add(t);
				}
				if (parameters[0] == "Animation")
				{
					Dude_Task.AnimationTask t = new Dude_Task.AnimationTask();
					Set(ref i, ref parameters, ref t.capacity);
					Set(ref i, ref parameters, ref t.isPriority);
					Set(ref i, ref parameters, ref t.id);
					Set(ref i, ref parameters, ref t.weight);
					Set(ref i, ref parameters, ref t.name);
					Set(ref i, ref parameters, ref t.range);
					Set(ref i, ref parameters, ref t.societyIndex);
					Set(ref i, ref parameters, ref t.animations);
					tasks.Add(t);
				}
			}
		}
		catch
		{
			Debug.Log("DUDE: There was a error in string, reseting tasks");
		}
			
		return tasks;
	}
}
