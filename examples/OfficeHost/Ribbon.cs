/*
 * Plays Office's side of the ribbon for one add-in. The constructor fetches the add-in's ribbon
 * object and XML and runs onLoad. Show, Enabled and Click then walk that XML, taking each
 * control's label and enabled state from its static attributes or from the named callback, called
 * through Call. When the add-in has no ribbon the XML stays null: Show says so, and the other
 * commands treat every control as unknown.
 */
namespace OfficeHost
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using Microsoft.Office.Core;
    using Microsoft.Office.Tools;

    /// <summary>
    /// The ribbon as Office runs it: takes the add-in's ribbon object and XML, calls its onLoad with
    /// this IRibbonUI, and calls the callbacks the XML names (getLabel, getEnabled, onAction) by
    /// reflection, each with the control.
    /// </summary>
    public class Ribbon : IRibbonUI
    {
        private readonly object _ribbon;
        private readonly XDocument _customUI;
        private readonly TextWriter _output;

        public Ribbon(EntryPoint addIn, string ribbonId, TextWriter output)
        {
            _output = output;
            // Requested by the GUID of IRibbonExtensibility; null means the add-in has no ribbon,
            // and the XML then stays null.
            _ribbon = addIn.RequestService(typeof(IRibbonExtensibility).GUID);
            if (_ribbon != null)
            {
                // The ribbon id chooses the XML for this application's documents.
                _customUI = XDocument.Parse(((IRibbonExtensibility)_ribbon).GetCustomUI(ribbonId));
                string onLoad = (string)_customUI.Root.Attribute("onLoad");
                if (onLoad != null)
                {
                    // onLoad receives this object as the add-in's IRibbonUI, so Invalidate calls
                    // made through it set IsInvalidated.
                    Call(onLoad, this);
                }
            }
        }

        /// <summary>
        /// True when the add-in asked for a redraw since the ribbon was last shown.
        /// </summary>
        public bool IsInvalidated { get; private set; }

        public void Invalidate()
        {
            IsInvalidated = true;
        }

        /// <summary>
        /// Prints the add-in's own controls with their labels and states, as Office draws them.
        /// </summary>
        public void Show()
        {
            // Cleared before listing, since listing the controls counts as the redraw.
            IsInvalidated = false;
            if (_customUI == null)
            {
                Say("the add-in has no ribbon");
                return;
            }
            // Lists only elements with an id, so built-in controls that have only idMso are
            // skipped; labels and states are requested again on every Show.
            foreach (XElement control in _customUI.Descendants().Where(e => e.Attribute("id") != null))
            {
                Say("{0} {1} \"{2}\" enabled={3}", control.Name.LocalName, (string)control.Attribute("id"), GetLabel(control), IsEnabled(control));
            }
        }

        public void Enabled(string controlId)
        {
            XElement control = Find(controlId);
            // An unknown id is reported as enabled=true.
            Say("{0} enabled={1}", controlId, control == null || IsEnabled(control));
        }

        public void Click(string controlId)
        {
            XElement control = Find(controlId);
            string onAction = control == null ? null : (string)control.Attribute("onAction");
            // Covers both an unknown control and a control without onAction.
            if (onAction == null)
            {
                Say("{0} has no action of the add-in", controlId);
            }
            else if (!IsEnabled(control))
            {
                Say("{0} is disabled", controlId);
            }
            else
            {
                // The action receives a control with the id as typed, which may be an idMso.
                // "clicked" is reported even when the callback failed, because Call catches the
                // error.
                Call(onAction, new Control(controlId));
                Say("clicked {0}", controlId);
            }
        }

        private XElement Find(string controlId)
        {
            // Matches id or idMso, taking the first match in document order.
            return _customUI == null ? null : _customUI.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == controlId || (string)e.Attribute("idMso") == controlId);
        }

        private string GetLabel(XElement control)
        {
            string getLabel = (string)control.Attribute("getLabel");
            // A getLabel callback takes priority over a static label; with neither, the label is
            // null and prints as empty quotes.
            return getLabel == null ? (string)control.Attribute("label") : (string)Call(getLabel, new Control(Id(control)));
        }

        private bool IsEnabled(XElement control)
        {
            string getEnabled = (string)control.Attribute("getEnabled");
            // With a static attribute, only enabled exactly "false" disables the control. With a
            // callback, only a boxed true enables it, so a failed callback, which returns null,
            // leaves the control disabled.
            return getEnabled == null ? (string)control.Attribute("enabled") != "false" : true.Equals(Call(getEnabled, new Control(Id(control))));
        }

        private static string Id(XElement control)
        {
            // id takes priority over idMso when both are present.
            return (string)control.Attribute("id") ?? (string)control.Attribute("idMso");
        }

        /// <summary>
        /// A callback that throws is reported and otherwise ignored, as Office does.
        /// </summary>
        private object Call(string callback, object argument)
        {
            try
            {
                // Looks up a public method with that name on the add-in's ribbon object and passes
                // the single argument; only exceptions thrown inside the callback are caught.
                return _ribbon.GetType().GetMethod(callback).Invoke(_ribbon, new object[] { argument });
            }
            catch (TargetInvocationException ex)
            {
                // Only the inner exception's message is reported.
                Say("callback {0} failed: {1}", callback, ex.InnerException.Message);
                return null;
            }
        }

        private void Say(string format, params object[] args)
        {
            lock (_output)
            {
                _output.WriteLine(format, args);
                _output.Flush();
            }
        }

        /// <summary>
        /// The IRibbonControl handed to callbacks; it carries only the id.
        /// </summary>
        private class Control : IRibbonControl
        {
            public Control(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }
        }
    }
}
