// Stand-in for the game's UI library (Mafi.Unity.Ui.Library): the single-product picker of the
// storage inspector — a Button naming the chosen product that opens a popup listing the options
// (one Button each) from the popup's options provider. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace Mafi.Unity.Ui.Library
{
    /// <summary>
    /// A list of protos to pick from. Each time it opens it asks m_optionsProvider for the list
    /// and shows one Button per proto; clicking one reports it and closes the popup.
    /// </summary>
    public class ProtoPickerPopup<T> : Column where T : Proto
    {
        // Not readonly: callers may replace the provider through reflection.
        private Func<IEnumerable<T>> m_optionsProvider;
        private readonly Action<T> m_onPicked;

        public ProtoPickerPopup(Func<IEnumerable<T>> optionsProvider, Action<T> onPicked)
        {
            m_optionsProvider = optionsProvider;
            m_onPicked = onPicked;
            RootElement.name = "proto-picker-popup";
            Close();
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            Clear();
            foreach (T option in m_optionsProvider())
            {
                T picked = option;
                Add(new ButtonText(option.Strings.Name.AsFormatted, () =>
                {
                    Close();
                    m_onPicked(picked);
                }));
            }
            IsOpen = true;
            RootElement.style.display = DisplayStyle.Flex;
        }

        public void Close()
        {
            IsOpen = false;
            RootElement.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Shows the chosen product on a Button; clicking it opens (or closes) the popup below it.
    /// </summary>
    public class SingleProductPickerUi : Column
    {
        private readonly ButtonText m_button;

        public SingleProductPickerUi(Func<IEnumerable<ProductProto>> optionsProvider, Action<ProductProto> onPicked)
        {
            ProtoPickerPopup = new ProtoPickerPopup<ProductProto>(optionsProvider, onPicked);
            m_button = new ButtonText(LocStrFormatted.Empty, () =>
            {
                if (ProtoPickerPopup.IsOpen)
                {
                    ProtoPickerPopup.Close();
                }
                else
                {
                    ProtoPickerPopup.Open();
                }
            });
            Add(m_button);
            Add(ProtoPickerPopup);
            SetProduct(null);
        }

        public ProtoPickerPopup<ProductProto> ProtoPickerPopup { get; }

        /// <summary>Shows the product on the button; null shows "None".</summary>
        public void SetProduct(ProductProto product)
        {
            ((UnityEngine.UIElements.Button)m_button.RootElement).text =
                product != null ? product.Strings.Name.TranslatedString : "None";
        }
    }
}
