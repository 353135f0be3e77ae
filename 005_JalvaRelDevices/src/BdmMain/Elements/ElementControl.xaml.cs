/*
 * A WPF user control that shows one element of a layout and serves as a drag source for it.
 * GetAllElements builds a fresh palette of controls, one per element type, and NewEmpty builds a
 * blank one. Each control exposes its Element and two flags through PropertyChanged for bindings.
 * Hovering shows a selection rectangle. Moving the mouse with the left button held starts a drag
 * that carries a copy of the control, not the control itself, under the data key "Object", which a
 * drop target reads back under that same key.
 */
using JalvaRel.Devices.BdmMain.Models;
using JalvaRel.Devices.TDMM3V2;
using JalvaRel.Setup.Standard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Devices.BdmMain.Elements
{
    /// <summary>
    /// Логика взаимодействия для ElementControl.xaml
    /// </summary>
    public partial class ElementControl : UserControl, INotifyPropertyChanged
    {
        private Models.Element _element;
        /// <summary>
        /// Each call returns twelve new controls, each holding a new Element of a distinct type, so
        /// callers can place or change them without touching another call's list.
        /// </summary>
        public static List<ElementControl> GetAllElements()
        {
            return new List<ElementControl>()
            {
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.Cimo } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.WindHv } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor2 } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor3 } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor4 } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor5 } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotor6 } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.UnitMotorReverse } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.PumpReserveAlt } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.PumpAlt } },
                new ElementControl() {Element = new Models.Element() { Type = ElementTypeBdmMainStruct.WindIntake } },
            };
        }

        /// <summary>
        /// MyViewbox uses this as its starting child, before anything is dropped onto it.
        /// </summary>
        public static ElementControl NewEmpty()
        {
            return new ElementControl() { Element = new Models.Element() { Type = ElementTypeBdmMainStruct.Empty } };
        }

        /// <summary>
        /// Setting raises PropertyChanged even when the same value is assigned again, since there
        /// is no equality check.
        /// </summary>
        public Models.Element Element { get => _element; set { _element = value; OnPropertyChanged(nameof(Element)); } }
        private bool _hasDevice;
        public bool HasDevice { get => _hasDevice; set { _hasDevice = value; OnPropertyChanged(nameof(HasDevice)); } }
        private bool _hasSensor;
        public bool HasSensor { get => _hasSensor; set { _hasSensor = value; OnPropertyChanged(nameof(HasSensor)); } }

        public ElementControl()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shows SelectRect as a hover highlight, and RectangleMouseLeave collapses it again.
        /// </summary>
        private void RectangleMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                SelectRect.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElementControl", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void RectangleMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                SelectRect.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElementControl", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The new control gets its own Element from Element.Copy(), while HasDevice and HasSensor
        /// stay at their defaults.
        /// </summary>
        public ElementControl Copy()
        {
            return new ElementControl() { Element = Element.Copy() };
        }

        /// <summary>
        /// Runs on every move, and with the left button held it starts a drag at once, because no
        /// minimum distance is checked. DoDragDrop does not return until the drag ends.
        /// </summary>
        private void ThisMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                base.OnMouseMove(e);
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DataObject data = new DataObject();
                    // The key "Object" must match the one MyViewboxDrop reads, and that handler
                    // ignores a payload stored under any other key.
                    data.SetData("Object", Copy());
                    DragDrop.DoDragDrop(this, data, DragDropEffects.All);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ElementControl Drop", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
