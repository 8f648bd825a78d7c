// Stand-in for Windows' sensor APIs (Windows.Devices.Sensors and Windows7.Sensors), which have
// no package here: just the members T100HANTool names. There is no sensor device, so GetDefault
// answers none and no event is raised.
using System;

namespace Windows.Devices.Sensors
{
    public class SimpleOrientationSensorOrientationChangedEventArgs : EventArgs
    {
    }

    public class SimpleOrientationSensor
    {
        public static SimpleOrientationSensor GetDefault()
        {
            return null;
        }

        public event Action<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> OrientationChanged;
    }
}

namespace Windows7.Sensors
{
    public enum SensorState
    {
        Ready
    }

    public class Sensor
    {
    }

    public static class SensorManager
    {
        public static event Action<Sensor, SensorState> SensorEnter;
    }
}
