/*
 * Base for view models that raise PropertyChanged. SetField stores a new value and reports the
 * calling property, and DependencyProperties lists further property names to report whenever a
 * given one changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Util.Shared
{
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            string[] dependencies;
            // Dependents are raised recursively, so chains propagate: A -> [B] and B -> [C] raises
            // A, then B, then C. The map must contain no cycle, or the recursion never ends.
            if (propertyName != null && DependencyProperties.TryGetValue(propertyName, out dependencies))
            {
                foreach (var dependency in dependencies)
                {
                    OnPropertyChanged(dependency);
                }
            }
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected Dictionary<string, string[]> DependencyProperties = new Dictionary<string, string[]>();
    }
}
