// Stands for XLabs.Platform's device as the code uses it: IDevice with its Accelerometer (ShakeDetector), the
// accelerometer's ReadingAvailable event with XLabs.EventArgs<Vector3>, and XLabs.Platform.Droid's
// AndroidDevice.CurrentDevice. This machine has no accelerometer, so Accelerometer is null.
using System;

namespace XLabs
{
    public class EventArgs<T> : EventArgs
    {
        public T Value { get; }

        public EventArgs(T value)
        {
            Value = value;
        }
    }

    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;
    }
}

namespace XLabs.Platform.Device
{
    public interface IAccelerometer
    {
        event EventHandler<EventArgs<Vector3>> ReadingAvailable;
    }

    public interface IDevice
    {
        IAccelerometer Accelerometer { get; }
    }

    public class AndroidDevice : IDevice
    {
        public static IDevice CurrentDevice { get; } = new AndroidDevice();

        public IAccelerometer Accelerometer => null;
    }
}
