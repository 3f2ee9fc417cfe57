/*
 * Numbers the tasks of a case in dependency order. The case flow is wrapped in marked nodes and
 * sorted depth-first, so every element comes after its dependencies. Only task elements get
 * increasing numbers, and two system elements then take the next two numbers. Lookups read the
 * resulting dictionary.
 */
using System;
using System.Collections.Generic;
using CMS;
using Rennelor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unicorn
{
    internal class TaskNumberCache
    {
        private Dictionary<CaseElement, int> _taskToNumber;

        public TaskNumberCache(Case caseDef)
        {
            BuildCache(caseDef);
        }

        /// <summary>
        /// An element with no entry gets Count - 1. With three tasks numbered 0 to 2, beast quests
        /// at 3 and high score at 4, the count is 5, so unknown elements get 4, the high score
        /// number.
        /// </summary>
        public int GetNumberForTask(CaseElement element)
        {
            if (!_taskToNumber.ContainsKey(element))
            {
                return _taskToNumber.Count - 1;
            }

            return _taskToNumber[element];
        }

        private void BuildCache(Case caseDef)
        {
            // nodes mirrors CaseFlow index for index; sorted collects elements in dependency
            // order.
            Node[] nodes = new Node[caseDef.CaseFlow.Length];
            List<CaseElement> sorted = new List<CaseElement>(caseDef.CaseFlow.Length);
            
            for (int i = 0; i < caseDef.CaseFlow.Length; ++i)
            {
                CaseElement element = caseDef.CaseFlow[i];
                nodes[i] = new Node(element);
            }

            // Keeps starting a search from the first unvisited node until every node is marked, so
            // elements that nothing depends on are also sorted.
            Node unmarkedNode = GetFirstUnmarkedNode(nodes);
            while(unmarkedNode != null)
            {
                Visit(nodes, unmarkedNode, sorted);
                unmarkedNode = GetFirstUnmarkedNode(nodes);
            }

            _taskToNumber = new Dictionary<CaseElement, int>();
            int currentTaskIndex = 0;
            int count = sorted.Count;
            for(int i = 0; i < count; ++i)
            {
                CaseElement element = sorted[i];
                // Non-task elements still sit in the order but take no number, so the numbers stay
                // consecutive.
                if(element.CaseAction.IsTask)
                {
                    _taskToNumber[element] = currentTaskIndex++;
                }
            }

            // Indexing the content dictionary throws if either system key is missing.
            _taskToNumber[MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseElementsData["system_beast_quests"]] = currentTaskIndex;
            _taskToNumber[MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseElementsData["system_high_score"]] = currentTaskIndex + 1;
        }

        /// <summary>
        /// Depth-first visit. A node met again while still temporarily marked means a cycle, and
        /// the visit throws. An unmarked node marks itself, visits each dependency, then becomes
        /// permanent and is appended after them. A permanent node is skipped.
        /// </summary>
        private void Visit(Node[] source, Node node, List<CaseElement> sorted)
        {
            if ((node._flags & Node.Flags.TemporaryMark) != 0)
            {
                // cyclical dependency!
                throw new Exception("Cyclic dependency in case!");
            }

            if ((node._flags) == 0)
            {
                node._flags |= Node.Flags.TemporaryMark;
                
                for(int i = 0; i < node._caseElement.Dependencies.Length; ++i)
                {
                    CaseElement dependency = node._caseElement.Dependencies[i];
                    Node depNode = GetNodeForElement(dependency, source);

                    // A dependency outside this case's flow throws instead of being skipped.
                    if (depNode == null)
                    {
                        throw new Exception("Dependency doesn't exist in case!");
                    }

                    Visit(source, depNode, sorted);
                }

                node._flags &= ~Node.Flags.TemporaryMark;
                node._flags |= Node.Flags.PermanentMark;
                sorted.Add(node._caseElement);
            }
        }

        /// <summary>
        /// Linear search comparing elements with ==; returns null when none matches.
        /// </summary>
        private Node GetNodeForElement(CaseElement element, Node[] source)
        {
            for(int i = 0; i< source.Length; ++i)
            {
                Node node = source[i];
                if (node._caseElement == element)
                {
                    return node;
                }
            }

            return null;
        }

        private Node GetFirstUnmarkedNode(Node[] source)
        {
            for (int i = 0; i < source.Length; ++i)
            {
                Node node = source[i];
                if ((node._flags) == 0)
                {
                    return node;
                }
            }

            return null;
        }

        private class Node
        {
            public CaseElement _caseElement;
            public Flags _flags;

            public Node(CaseElement caseElement)
            {
                _caseElement = caseElement;
                _flags = 0;
            }

            /// <summary>
            /// Zero means unvisited; a finished visit leaves only PermanentMark set.
            /// </summary>
            [Flags]
            public enum Flags
            {
                TemporaryMark = 1<<0,
                PermanentMark = 1<<1,
            }
        }
    }
}
