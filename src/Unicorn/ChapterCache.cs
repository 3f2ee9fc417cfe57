/*
 * Works out once, when it is built, which chapter each element of a case belongs to, then answers
 * chapter lookups from two dictionaries. An element's chapter is found by following first
 * dependencies back to an element with none, counting the chapter transitions passed on the way.
 * The chapter count is the highest chapter found plus one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rennelor.Tools.Extensions;
using CMS;

namespace Unicorn
{
    internal class ChapterCache
    {
        private Dictionary<byte, ChapterElementList> _chapterToElements;
        private Dictionary<CaseElement, byte> _caseElementToChapter;
        private byte _chapterCount;

        public ChapterCache(Case caseDef)
        {
            BuildCache(caseDef);
        }

        /// <summary>
        /// Elements not seen when the cache was built are put in the last chapter.
        /// </summary>
        public byte GetChapterForCaseElement(CaseElement caseElement)
        {
            if (_caseElementToChapter.ContainsKey(caseElement))
            {
                return _caseElementToChapter[caseElement];
            }

            return (byte)(_chapterCount - 1);
        }

        /// <summary>
        /// Throws for a chapter with no elements, including any chapter when CaseFlow was empty.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<CaseElement> GetElementsInChapter(byte chapter)
        {
            if (!_chapterToElements.ContainsKey(chapter))
            {
                throw new System.ArgumentException("Chapter '" + chapter +
                    "' is not in cached dictionary of chapters!");
            }

            return _chapterToElements[chapter]._immutable;
        }

        public byte GetChapterCount()
        {
            return _chapterCount;
        }

        private void BuildCache(Case caseDef)
        {
            _caseElementToChapter = new Dictionary<CaseElement, byte>();
            _chapterToElements = new Dictionary<byte, ChapterElementList>();

            _chapterCount = 0;

            for (int index = 0; index < caseDef.CaseFlow.Length; ++index)
            {
                CaseElement caseElement = caseDef.CaseFlow[index];
                byte chapter = WhatChapterIsCaseElementIn(caseElement);
                // Tracks the highest chapter here; the increment after the loop turns it into a
                // count.
                _chapterCount = Math.Max(_chapterCount, chapter);

                _caseElementToChapter[caseElement] = chapter;

                if (!_chapterToElements.ContainsKey(chapter))
                {
                    var newList = new ChapterElementList
                    {
                        _mutable = new List<CaseElement>()
                    };
                    // The read-only view wraps the same list, so the elements added below show
                    // through it.
                    newList._immutable = new ReadOnlyCollection<CaseElement>(newList._mutable);
                    _chapterToElements[chapter] = newList;
                }

                // The struct copy taken from the dictionary holds the same list reference, so
                // adding to it fills the cached list.
                _chapterToElements[chapter]._mutable.Add(caseElement);
            }

            ++_chapterCount;
        }

        /// <summary>
        /// Starts from the first dependency, so an element's own chapter transition flag is not
        /// counted. A transition element stays in the chapter before it, and the elements after it
        /// move up one. For example, in A, B, T (transition), C, each depending on the one before,
        /// A, B and T get 0 and C gets 1.
        /// </summary>
        private static byte WhatChapterIsCaseElementIn(CaseElement caseElement)
        {
            // Find a case element without a dependency. That must be the first element of the chapter.
            if (caseElement.Dependencies.IsNullOrEmpty())
            {
                return 0;
            }

            byte counter = 0;
            CaseElement child = caseElement.Dependencies[0];
            WhatChapterIsCaseElementInInternal(child, ref counter);
            return counter;
        }

        private static int WhatChapterIsCaseElementInInternal(CaseElement caseElement, ref byte counter)
        {
            // Find a case element without a dependency. That must be the first element of the chapter.
            if (caseElement.Dependencies.IsNullOrEmpty())
            {
                // The root element's transition flag is never checked.
                return counter;
            }

            if (caseElement.CaseAction.IsChapterTransition)
            {
                counter += 1;
            }

            CaseElement child = caseElement.Dependencies[0];
            return WhatChapterIsCaseElementInInternal(child, ref counter);
        }

        private struct ChapterElementList
        {
            public System.Collections.Generic.List<CaseElement> _mutable;
            public System.Collections.ObjectModel.ReadOnlyCollection<CaseElement> _immutable;
        }
    }
}
