/*
 * Keeps a bounded history of EquationParser entries that only grows through Add, dropping the
 * oldest once the count exceeds MaxCount, and raises collection-change events for each addition
 * and eviction. LastAnswer reads the newest entry's value. Write and Read store the history as
 * child elements of an "eqs" element, and Read appends through Add. Apart from the indexer getter,
 * Count and enumeration, the IList and ICollection members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.Diagnostics;

namespace IMPression
{
    public class EquationStack : INotifyCollectionChanged, IList<EquationParser>
    {
        public const string xmlTag = "eqs";

        /// <summary>
        /// The oldest entry is at index 0 and the newest at the end, and Add trims from the front.
        /// </summary>
        private List<EquationParser> m_stack = new List<EquationParser>();
        /// <summary>
        /// Checked only in Add, so lowering it trims at most one entry on the next Add.
        /// </summary>
        public int MaxCount
        { get; set; }

        public double LastAnswer
        {
            get
            {
                // An empty history yields NaN instead of throwing.
                if (m_stack.Count > 0)
                    return m_stack[m_stack.Count - 1].Value;
                else
                    return Double.NaN;
            }
        }

        public EquationStack()
        {
            MaxCount = 100;
        }

        public void Add(EquationParser equation)
        {
            m_stack.Add(equation);
            // The Add event fires before trimming, so with MaxCount 100, adding the 101st entry
            // raises Add and then Remove for index 0.
            if (CollectionChanged != null)
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, equation));

            if (m_stack.Count > MaxCount)
            {
                EquationParser removed = m_stack[0];

                m_stack.RemoveAt(0);
                if (CollectionChanged != null)
                    CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, 0));
            }


        }


        public void Write(XmlTextWriter wr)
        {
            wr.WriteStartElement(xmlTag);

            // Entries are written oldest first, so reading them back in document order restores
            // the same order.
            foreach (var eq in this)
                eq.Write(wr);


            wr.WriteEndElement();
        }

        public void Read(XmlElement node)
        {
            if (node == null)
                return;

            Debug.Assert(node.Name == xmlTag);

            if (node != null)
            {
                foreach (XmlNode n in node.ChildNodes)
                {
                    XmlElement el = n as XmlElement;
                    // Text, comment and whitespace nodes are skipped, and any element is parsed as
                    // an equation whatever its name.
                    if (el == null)
                        continue;

                    EquationParser eq = new EquationParser();
                    eq.Read(el);
                    // Going through Add applies the MaxCount limit and events to loaded entries,
                    // and existing entries stay in place.
                    Add(eq);
                }
            }

        }
        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IList<EquationParser> Members

        public int IndexOf(EquationParser item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, EquationParser item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public EquationParser this[int index]
        {
            get
            {
                return m_stack[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection<EquationParser> Members

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(EquationParser item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(EquationParser[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get { return m_stack.Count; }
        }

        public bool IsReadOnly
        {
            get { throw new NotSupportedException(); }
        }

        public bool Remove(EquationParser item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<EquationParser> Members

        public IEnumerator<EquationParser> GetEnumerator()
        {
            // The inner list's enumerator is returned, so calling Add during enumeration makes it
            // throw.
            return m_stack.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_stack.GetEnumerator();
        }

        #endregion
    }
}
