// Stand-in for the Mirus host API (ELBELIA.Alta and its Map, Navigation, Storage.Map, Harvest and Setup parts).
// Host side: ReservedTraits.Translate, Navigator and MapStorageAccess.
using System;
using System.Collections.Generic;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta
{
    public interface IApplicationServiceProvider
    {
        T GetService<T>();
    }

    public interface IMapSettingStore
    {
    }
}

namespace ELBELIA.Alta.Map
{
    public static class ReservedTraits
    {
        public static event EventHandler<DevicePropertyTranslationEventArgs> TranslateDeviceProperty;

        /// <summary>Host side: the name the host shows for a property: its translation, else the property's name.</summary>
        public static string Translate(DeviceProperty property)
        {
            var args = new DevicePropertyTranslationEventArgs(property, property.Name);
            TranslateDeviceProperty?.Invoke(null, args);
            return args.DisplayName ?? args.Name;
        }
    }

    public class DevicePropertyTranslationEventArgs : EventArgs
    {
        public DevicePropertyTranslationEventArgs(DeviceProperty deviceProperty, string name)
        {
            DeviceProperty = deviceProperty;
            Name = name;
        }

        public DeviceProperty DeviceProperty { get; }
        public string Name { get; }
        public string DisplayName { get; set; }
    }
}

namespace ELBELIA.Alta.Navigation
{
    public class MapPosition
    {
        public int Range { get; set; }
    }

    public class MapPiece
    {
        public MapPosition LastCollector { get; set; }
    }

    public class CurrentCollectorPieceChangedEventArgs : EventArgs
    {
        public CurrentCollectorPieceChangedEventArgs(MapPiece previous, MapPiece current)
        {
            Previous = previous;
            Current = current;
        }

        public MapPiece Previous { get; }
        public MapPiece Current { get; }
    }

    public interface INavigator
    {
        event EventHandler<CurrentCollectorPieceChangedEventArgs> CurrentCollectorPieceChanged;
    }

    /// <summary>Host side: moves the collector from piece to piece.</summary>
    public class Navigator : INavigator
    {
        private MapPiece _current;

        public event EventHandler<CurrentCollectorPieceChangedEventArgs> CurrentCollectorPieceChanged;

        public void MoveTo(int range)
        {
            var previous = _current;
            _current = new MapPiece { LastCollector = new MapPosition { Range = range } };
            CurrentCollectorPieceChanged?.Invoke(this, new CurrentCollectorPieceChangedEventArgs(previous, _current));
        }
    }
}

namespace ELBELIA.Alta.Storage.Map
{
    public class MapContext
    {
        public int Ranges { get; set; }
        public string MapName { get; set; }
    }

    public interface IMapStorageAccess
    {
        MapContext MapContext { get; }
    }

    /// <summary>Host side: the open map.</summary>
    public class MapStorageAccess : IMapStorageAccess
    {
        public MapContext MapContext { get; set; }
    }
}

namespace ELBELIA.Alta.Harvest
{
    using ELBELIA.Alta;

    public class HarvestSetupPayload
    {
    }

    public interface IHarvestSetupViewProvider
    {
    }

    public interface IHarvestSetup
    {
        IList<IHarvestSetupViewProvider> GetHarvestSetupScreens(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, IApplicationServiceProvider applicationServiceProvider);
        bool CanResume(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, out string failMessage);
        void ConfigureHarvest(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, Action<string> messageNotifier);
    }
}

namespace ELBELIA.Alta.Setup
{
    public interface ISettingPanelItem
    {
    }

    public interface ISettingPanelProvider
    {
        event EventHandler SettingsChanged;
        string DisplayName { get; }
        string ImagePath { get; }
        ISettingsProvider SettingsProvider { get; }
        IInfoProvider InfoProvider { get; }
        IList<ISettingPanelItem> PanelItems { get; }
        void Cleanup();
    }
}
