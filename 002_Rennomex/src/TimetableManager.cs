/*
 * Builds a TimetableObserver on Start, which subscribes itself to timetable messages.
 */
using UnityEngine;

public class TimetableManager : MonoBehaviour
{
	public TimetableObserver listener;
	public bool        	   debugData;


	private void Start()
	{
		listener = new TimetableObserver(this);
	}
}
