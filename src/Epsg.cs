/*
 * Holds one coordinate reference system entry as a name, a description and an axis-swap flag. Each
 * value sits in a NotifyObject that forwards its change notification through RaisePropertyChanged
 * with this instance as sender, so bound views see the change as coming from the Epsg. Two entries
 * compare equal by Name alone.
 */
using System;
using System.Linq;
using System.ComponentModel;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    /// <summary>
    /// Need a custom class when (un)serializing values to/from String (user input or xml)
    /// </summary>
    public class Epsg : INotifyPropertyChanged
    {

        public Epsg()
        {
            // Each lambda only supplies the property name ("Name", "Description", "SwitchXy") for
            // the event args; the values start as empty strings and false.
            _name = new NotifyObject<string>("", () => Name, this, RaisePropertyChanged);
            _description = new NotifyObject<string>("", () => Description, this, RaisePropertyChanged);
            _switchXy = new NotifyObject<bool>(false, () => SwitchXy, this, RaisePropertyChanged);
        }

        private NotifyObject<string> _name;
        private NotifyObject<string> _description;
        private NotifyObject<bool> _switchXy;

        public string Name
        {
            get { return _name.Value; }
            set { _name.Value = value; }
        }
        public string Description
        {
            get { return _description.Value; }
            set { _description.Value = value; }
        }
        public bool SwitchXy
        {
            get { return _switchXy.Value; }
            set { _switchXy.Value = value; }
        }

        public override string ToString()
        {
            // With Name "EPSG:3067" and an empty Description this yields "EPSG:3067 - ".
            return Name + " - " + Description;
        }

        public override bool Equals(object obj)
        {
            return obj is Epsg && this.Name == (obj as Epsg).Name;
        }

        private void RaisePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(sender, e);
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
