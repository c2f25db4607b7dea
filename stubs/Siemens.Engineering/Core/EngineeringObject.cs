// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the engineering-object base that every stand-in object derives from: a value
// store behind GetAttribute/SetAttribute, the parent link, services, child objects and compositions.
// All state of a stand-in object lives in its attributes, children and compositions, so that the
// project file (ModelFile) can write and read the whole model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Siemens.Engineering
{
    public interface IEngineeringObject
    {
        IEngineeringObject Parent { get; }
        object GetAttribute(string name);
        void SetAttribute(string name, object value);
        IList<EngineeringAttributeInfo> GetAttributeInfos();
    }

    public interface IEngineeringInstance : IEngineeringObject
    {
    }

    public interface IEngineeringCompositionOrObject
    {
    }

    public sealed class EngineeringAttributeInfo
    {
        internal EngineeringAttributeInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class EngineeringObject : IEngineeringInstance, IEngineeringCompositionOrObject
    {
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();
        internal readonly Dictionary<string, EngineeringObject> Children = new Dictionary<string, EngineeringObject>();
        internal readonly Dictionary<string, CompositionBase> Compositions = new Dictionary<string, CompositionBase>();
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public IEngineeringObject Parent { get; internal set; }

        public virtual object GetAttribute(string name)
        {
            if (name != null && Attributes.TryGetValue(name, out var value))
            {
                return value;
            }
            throw new EngineeringNotSupportedException($"The attribute '{name}' is not supported by {GetType().Name}.");
        }

        public virtual void SetAttribute(string name, object value)
        {
            if (name == null || !Attributes.ContainsKey(name))
            {
                throw new EngineeringNotSupportedException($"The attribute '{name}' is not supported by {GetType().Name}.");
            }
            var current = Attributes[name];
            if (current != null && value != null && !current.GetType().IsInstanceOfType(value))
            {
                throw new EngineeringException($"The value '{value}' does not fit the attribute '{name}' of type {current.GetType().Name}.");
            }
            Attributes[name] = value;
            Modified();
        }

        public IList<EngineeringAttributeInfo> GetAttributeInfos()
        {
            return Attributes.Keys.Select(name => new EngineeringAttributeInfo(name)).ToList();
        }

        public T GetService<T>() where T : class
        {
            if (!_services.TryGetValue(typeof(T), out var service))
            {
                service = CreateService(typeof(T));
                // The info of a library type instance follows the instance's current link, so it is made anew each time.
                if (service != null && !(service is Library.Types.LibraryTypeInstanceInfo))
                {
                    _services[typeof(T)] = service;
                }
            }
            return service as T;
        }

        /// <summary>The service of the given type that this object offers, or null.</summary>
        internal virtual object CreateService(Type serviceType)
        {
            return null;
        }

        public override string ToString()
        {
            return GetType().FullName;
        }

        internal string NameValue
        {
            get => Attributes.TryGetValue("Name", out var name) ? name as string : null;
            set => Attributes["Name"] = value;
        }

        /// <summary>Reads a value of the store, or the default when it is unset.</summary>
        internal T Get<T>(string name, T defaultValue = default(T))
        {
            return Attributes.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
        }

        internal void Set(string name, object value)
        {
            Attributes[name] = value;
            Modified();
        }

        /// <summary>A single child object, created on first use and written with the model.</summary>
        internal T Child<T>(string key) where T : EngineeringObject
        {
            if (!Children.TryGetValue(key, out var child))
            {
                child = (T)Activator.CreateInstance(typeof(T), true);
                child.Parent = this;
                Children[key] = child;
            }
            return (T)child;
        }

        /// <summary>A composition of this object, created on first use and written with the model.</summary>
        internal TComposition Composition<TComposition>(string key) where TComposition : CompositionBase
        {
            if (!Compositions.TryGetValue(key, out var composition))
            {
                composition = (TComposition)Activator.CreateInstance(typeof(TComposition), true);
                composition.Owner = this;
                Compositions[key] = composition;
            }
            return (TComposition)composition;
        }

        /// <summary>Removes this object from the composition that holds it.</summary>
        internal void RemoveFromParent()
        {
            if (Parent is EngineeringObject owner)
            {
                foreach (var composition in owner.Compositions.Values)
                {
                    composition.RemoveItem(this);
                }
            }
            Modified();
        }

        /// <summary>The nearest object of the given type on the parent chain, this one included.</summary>
        internal T Ancestor<T>() where T : class
        {
            IEngineeringObject current = this;
            while (current != null && !(current is T))
            {
                current = current.Parent;
            }
            return current as T;
        }

        /// <summary>Marks the project that holds this object as modified.</summary>
        internal virtual void Modified()
        {
            (Parent as EngineeringObject)?.Modified();
        }

        /// <summary>Every object below this one, depth first.</summary>
        internal IEnumerable<EngineeringObject> Descendants()
        {
            foreach (var child in Children.Values.Concat(Compositions.Values.SelectMany(c => c.Items)))
            {
                yield return child;
                foreach (var below in child.Descendants())
                {
                    yield return below;
                }
            }
        }
    }

    public abstract class CompositionBase : IEngineeringCompositionOrObject
    {
        internal EngineeringObject Owner { get; set; }
        internal abstract IEnumerable<EngineeringObject> Items { get; }
        internal abstract void AddItem(EngineeringObject item);
        internal abstract void RemoveItem(EngineeringObject item);
        internal abstract Type ItemType { get; }

        public IEngineeringObject Parent => Owner;
    }

    /// <summary>An ordered composition of engineering objects, found by name.</summary>
    public class Composition<T> : CompositionBase, IEnumerable<T> where T : EngineeringObject
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public T Find(string name)
        {
            return _items.FirstOrDefault(item => string.Equals(item.NameValue, name, StringComparison.Ordinal));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override IEnumerable<EngineeringObject> Items => _items;

        internal override Type ItemType => typeof(T);

        internal override void AddItem(EngineeringObject item)
        {
            Add((T)item);
        }

        internal override void RemoveItem(EngineeringObject item)
        {
            if (item is T typed)
            {
                _items.Remove(typed);
            }
        }

        /// <summary>Adds the item, replacing one of the same name.</summary>
        internal TItem Add<TItem>(TItem item) where TItem : T
        {
            var existing = item.NameValue == null ? null : Find(item.NameValue);
            if (existing != null)
            {
                _items[_items.IndexOf(existing)] = item;
            }
            else
            {
                _items.Add(item);
            }
            item.Parent = Owner;
            Owner?.Modified();
            return item;
        }

        /// <summary>Creates a new item of the given name; a name in use is refused.</summary>
        internal TItem CreateItem<TItem>(string name) where TItem : T
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new EngineeringException("The name must not be empty.");
            }
            if (Find(name) != null)
            {
                throw new EngineeringException($"An object with the name '{name}' already exists.");
            }
            var item = (TItem)Activator.CreateInstance(typeof(TItem), true);
            item.NameValue = name;
            return Add(item);
        }
    }

    [Serializable]
    public class EngineeringException : Exception
    {
        public EngineeringException(string message) : base(message)
        {
            DetailMessageData = new List<ExceptionMessageData> { new ExceptionMessageData(message) };
        }

        protected EngineeringException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            DetailMessageData = new List<ExceptionMessageData> { new ExceptionMessageData(Message) };
        }

        public IList<ExceptionMessageData> DetailMessageData { get; }
    }

    public sealed class ExceptionMessageData
    {
        internal ExceptionMessageData(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    [Serializable]
    public class NonRecoverableException : Exception
    {
    }

    [Serializable]
    public class EngineeringNotSupportedException : Exception
    {
        public EngineeringNotSupportedException(string message) : base(message)
        {
        }

        protected EngineeringNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
