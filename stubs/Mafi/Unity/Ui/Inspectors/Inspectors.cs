// Stand-in for the game's UI library (Mafi.Unity.Ui.Inspectors): the building inspectors that
// Storage++ extends — the window shown for a selected building, with its figures, a way to add
// collapsible panels, and the OnActivated hook run each time it is shown for an entity.
// Written from the mod's callers; not the real API.
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Base.Prototypes.Buildings.ThermalStorages;
using Mafi.Base.Prototypes.Trains;
using Mafi.Core.Buildings.Cargo.Modules;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity.Ui.Inspectors
{
    /// <summary>
    /// A window for one entity at a time. Show(entity) sets Entity and runs OnActivated; while the
    /// window is on screen its figures are refreshed every 250 ms.
    /// </summary>
    public abstract class EntityInspector<TEntity> : Window where TEntity : class, IEntity
    {
        // The building's capacity, as the inspector shows it.
        private readonly Label m_capacity = new Label(LocStrFormatted.Empty);

        protected EntityInspector(LocStrFormatted title)
            : base(title)
        {
            Body.Add(m_capacity);
            RootElement.schedule.Execute(() =>
            {
                if (Entity != null)
                {
                    UpdateFigures();
                }
            }).Every(250);
        }

        public TEntity Entity { get; private set; }

        /// <summary>Adds a collapsible panel holding the components to the body.</summary>
        public PanelWithHeader AddPanelWithHeader(params UiComponent[] components)
        {
            var panel = new PanelWithHeader(components);
            Body.Add(panel);
            return panel;
        }

        /// <summary>Host-facing: the player selected this entity.</summary>
        public void Show(TEntity entity)
        {
            Entity = entity;
            SetTitle(((IEntity)entity).Prototype.Strings.Name.AsFormatted);
            OnActivated();
        }

        protected abstract void OnActivated();

        protected abstract Quantity ShownCapacity { get; }

        protected virtual void UpdateFigures()
        {
            m_capacity.Value(Format("Capacity", ShownCapacity));
        }

        protected static LocStrFormatted Format(string label, object value)
        {
            return (label + ": " + string.Format(CultureInfo.InvariantCulture, "{0}", value)).AsLoc();
        }
    }

    /// <summary>
    /// Storage: its capacity, the product picker (options are the products the storage's proto
    /// supports; a pick is assigned when the storage accepts it) and the two alert thresholds.
    /// </summary>
    public class StorageInspector : EntityInspector<Storage>
    {
        private readonly SingleProductPickerUi m_productPicker;

        public StorageInspector(ProtosDb protosDb)
            : base("Storage".AsLoc())
        {
            m_productPicker = new SingleProductPickerUi(
                () => protosDb.All<ProductProto>().Where(p => Entity != null && Entity.Prototype.IsProductSupported(p)),
                OnProductPicked);

            var lowAlert = new Dropdown<Percent>(p => p.ToString().AsLoc());
            lowAlert.SetOptions(new[] { Percent.Zero, 25.Percent(), 50.Percent(), 75.Percent() });
            var highAlert = new Dropdown<Percent>(p => p.ToString().AsLoc());
            highAlert.SetOptions(new[] { 25.Percent(), 50.Percent(), 75.Percent(), Percent.Hundred });

            var lowRow = new Row();
            lowRow.Add(new Label("Alert when below".AsLoc()), lowAlert);
            var highRow = new Row();
            highRow.Add(new Label("Alert when above".AsLoc()), highAlert);

            Body.Add(m_productPicker, lowRow, highRow);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            m_productPicker.ProtoPickerPopup.Close();
            UpdateFigures();
        }

        protected override Quantity ShownCapacity => Entity.Capacity;

        protected override void UpdateFigures()
        {
            base.UpdateFigures();
            m_productPicker.SetProduct(Entity.StoredProduct.ValueOrNull);
        }

        private void OnProductPicked(ProductProto product)
        {
            if (Entity != null && Entity.IsProductSupported(product))
            {
                Entity.AssignProduct(product);
            }
            UpdateFigures();
        }
    }

    public class CargoDepotModuleInspector : EntityInspector<CargoDepotModule>
    {
        public CargoDepotModuleInspector()
            : base("Cargo depot module".AsLoc())
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            UpdateFigures();
        }

        protected override Quantity ShownCapacity => Entity.Capacity;
    }

    public class TrainStationModuleInspector : EntityInspector<TrainStationModule>
    {
        public TrainStationModuleInspector()
            : base("Train station module".AsLoc())
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            UpdateFigures();
        }

        protected override Quantity ShownCapacity => Entity.Capacity;
    }

    public class TrainStationFuelInspector : EntityInspector<TrainStationFuel>
    {
        public TrainStationFuelInspector()
            : base("Train station fuel".AsLoc())
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            UpdateFigures();
        }

        protected override Quantity ShownCapacity => Entity.PrimaryBufferCapacity;
    }

    public class ThermalStorageInspector : EntityInspector<ThermalStorage>
    {
        public ThermalStorageInspector()
            : base("Thermal storage".AsLoc())
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated()
        {
            UpdateFigures();
        }

        protected override Quantity ShownCapacity => Entity.HeatCapacity;
    }
}
