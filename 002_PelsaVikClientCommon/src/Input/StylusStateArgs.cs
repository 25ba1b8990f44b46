/*
 * Event argument types for input: screen rotation, listener key state, screen taps with a location
 * and a tap count, and stylus inversion. Tap arguments carry a callback that the receiver invokes
 * to mark the event handled; the code raising the event decides what that callback does.
 */
using System;

namespace PelsaVik.Client.Common.Input
{
	public class RotationEventArgs
	{
		public RotationEventArgs(ScreenOrientation orientation)
		{
			Orientation = orientation;
		}

		public ScreenOrientation Orientation { get; }
	}

	public class ListenerKeyEventArgs : EventArgs
	{
		public ListenerKeyEventArgs(ListenerKey key, bool isKeyCurrentlyDown)
		{
			Key = key;
			IsKeyCurrentlyDown = isKeyCurrentlyDown;
		}

		public ListenerKey Key { get; }
		public bool IsKeyCurrentlyDown { get; }
	}

	/// <summary>
	/// A mutable value type, so reading it through a get-only property such as
	/// ScreenLocationEventArgs.ScreenLocation gives a copy that cannot be changed in place.
	/// </summary>
	public struct ScreenLocation
	{
		public ScreenLocation(double x , double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }
		public double Y { get; set; }
	}

	public class ScreenLocationEventArgs : EventArgs
	{
		public ScreenLocationEventArgs(ScreenLocation screenLocation, int tapCount, Action markEventAsHandled)
		{
			ScreenLocation = screenLocation;
			TapCount = tapCount;
			MarkEventAsHandled = markEventAsHandled;
		}

		/// <summary>
		/// The single-tap form: TapCount is fixed at 1.
		/// </summary>
		public ScreenLocationEventArgs(ScreenLocation screenLocation, Action markEventAsHandled)
		{
			ScreenLocation = screenLocation;
			MarkEventAsHandled = markEventAsHandled;
			TapCount = 1;
		}

		public ScreenLocation ScreenLocation { get; }
		public int TapCount { get; }

		public Action MarkEventAsHandled { get; }
	}

	public class StylusStateArgs : EventArgs
	{
		public StylusStateArgs(bool isInverted)
		{
			IsInverted = isInverted;
		}

		public bool IsInverted { get; }
	}
}
