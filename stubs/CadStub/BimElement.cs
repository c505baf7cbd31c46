// Stand-in for the CAD host's model elements (the host is not rebuilt): an element with its
// parameters and its named sub-elements, implementing the mdsUnitsLib interfaces that FenroNia
// declares. Item and Remove of a missing name throw, as the host's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using mdsUnitsLib;

namespace CadStub
{
    public class BimElement : Element
    {
        private readonly SubElementList _subElements = new SubElementList();
        private readonly Func<int> _nextId;

        /// <summary>
        /// A root element; its sub-elements are numbered from 1 in the order they are added.
        /// </summary>
        public BimElement(string name)
        {
            var lastId = 0;
            Name = name;
            _nextId = () => ++lastId;
        }

        private BimElement(string name, Func<int> nextId)
        {
            Name = name;
            _nextId = nextId;
            ElementId = nextId();
        }

        public string Name { get; }

        public int ElementId { get; }

        public IParameters Parameters { get; } = new ParameterSet();

        public IElements SubElements => _subElements;

        public Element AddChild(string name)
        {
            var child = new BimElement(name, _nextId);
            _subElements.Add(child);
            return child;
        }

        /// <summary>
        /// Sets a parameter and gives the element back, for building elements in one expression.
        /// </summary>
        public BimElement With(string name, string value, string comment = null)
        {
            Parameters.SetParameter(name, value, comment);
            return this;
        }
    }

    public class ElementParameter : parameter
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Comment { get; set; }

        public string ValueComment { get; set; }
    }

    /// <summary>
    /// Parameters by name, compared without case, in the order they were first set.
    /// </summary>
    public class ParameterSet : IParameters
    {
        private readonly List<ElementParameter> _parameters = new List<ElementParameter>();

        public int Count => _parameters.Count;

        public IEnumerator GetEnumerator()
        {
            return _parameters.ToList().GetEnumerator();
        }

        public parameter Item(object index)
        {
            return Find((string)index) ?? throw new ArgumentException("No parameter " + index);
        }

        public void SetParameter(string Name, string Value, object Comment = null, object ValueComment = null)
        {
            var parameter = Find(Name);
            if (parameter == null)
                _parameters.Add(parameter = new ElementParameter { Name = Name });
            parameter.Value = Value;
            parameter.Comment = Comment as string;
            parameter.ValueComment = ValueComment as string;
        }

        public void DeleteAll()
        {
            _parameters.Clear();
        }

        private ElementParameter Find(string name)
        {
            return _parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SubElementList : IElements
    {
        private readonly List<Element> _elements = new List<Element>();

        public int Count => _elements.Count;

        public IEnumerator GetEnumerator()
        {
            return _elements.ToList().GetEnumerator();
        }

        public Element Item(object index)
        {
            return Find((string)index) ?? throw new ArgumentException("No sub-element " + index);
        }

        public void Remove(object index)
        {
            _elements.Remove(Item(index));
        }

        internal void Add(Element element)
        {
            _elements.Add(element);
        }

        private Element Find(string name)
        {
            return _elements.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
