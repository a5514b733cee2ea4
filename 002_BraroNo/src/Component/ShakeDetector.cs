/*
 * Turns accelerometer readings into a Shaked event. It compares the magnitude of each reading's
 * vector with a threshold of 2.0 and reports a shake at most once per 500 ms. The accelerometer
 * comes from the XLabs IDevice resolver at construction. RegisterShaker and UnregisterShaker
 * attach and detach the reading handler, and both do nothing when the device has no accelerometer.
 */
using System;
using XLabs.Ioc;
using XLabs.Platform.Device;

namespace BraroNo.Component
{
	public class ShakeDetector
	{
		private const float ShakeShresholdGravity = 2.0f;
		private const int ShakeSlopMs = 500;

		// The time when we last shake
		double _lastUpdateTime;

		public static readonly ShakeDetector Instance = new ShakeDetector();

		private readonly IAccelerometer _accelerometer;

		/// <summary>
		/// This is the base from which the millisecond timestamps compared with _lastUpdateTime are
		/// measured.
		/// </summary>
		public static DateTime MinTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public EventHandler Shaked;

		public ShakeDetector()
		{
			var resolver = Resolver.Resolve<IDevice>();
			if (resolver.Accelerometer != null)
			{
				_accelerometer = resolver.Accelerometer;
			}
		}

		public void RegisterShaker()
		{
			if (_accelerometer != null)
			{
				_accelerometer.ReadingAvailable += OnSensorChanged;
			}
		}

		public void UnregisterShaker()
		{
			if (_accelerometer != null)
			{
				_accelerometer.ReadingAvailable -= OnSensorChanged;
			}
		}

		private void OnSensorChanged(object sender, XLabs.EventArgs<XLabs.Vector3> e)
		{
			var currentTime = DateTime.Now.Subtract(MinTime).TotalMilliseconds;

			// 计算Accelerometer X Y Z的平方和的平方根
			var gravity = Math.Sqrt(e.Value.X * e.Value.X + e.Value.Y * e.Value.Y + e.Value.Z * e.Value.Z);

			// 如果小于2.0就不够了 要大于2.0 
			if (gravity <= ShakeShresholdGravity)
			{
				return;
			}

			// 时间戳对比 为了排除变化太频繁
			if (_lastUpdateTime + ShakeSlopMs > currentTime)
			{
				return;
			}

			// Because _lastUpdateTime starts at 0, the first strong reading always fires. A second
			// one 300 ms later is dropped, since last plus 500 is still ahead of it.
			_lastUpdateTime = currentTime;

			// 摇一摇了哦
			if (Shaked != null) Shaked(this, EventArgs.Empty);
		}
	}
}
