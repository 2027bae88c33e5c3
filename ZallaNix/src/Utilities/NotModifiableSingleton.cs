/*
 * Collects Revit elements that could not be modified and reports them to the user, through two
 * separate caches held by one eagerly created instance. AddElement fills the general cache,
 * reportFilter can narrow it, and Report shows it in a NotModifiableReportView dialog. The special
 * cache is for checkout conflicts: StartSpecialCheck clears it and sets a predicate, SpecialCheck
 * or AddSpecialElement add to it, and SpecialReport shows one message box naming the owners, then
 * resets the cache. NotModifiableElement wraps each element, records its checkout owner and name
 * when created, and compares by element id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.UIForm;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System.Data;
using Autodesk.Revit.Exceptions;

namespace ZallaNix.Utilities
{
    public sealed class NotModifiableSingleton
    {
        private static readonly NotModifiableSingleton instance;
        /// <summary>
        /// The static constructor creates the instance once, on first use of the type, so Instance
        /// needs no lock.
        /// </summary>
        static NotModifiableSingleton() => instance = new NotModifiableSingleton();
        private List<NotModifiableElement> _notModifiableElements = new List<NotModifiableElement>();
        public Func<NotModifiableElement, bool> reportFilter { get; set; } = null;

        private List<NotModifiableElement> _specialNotModifiableElements = new List<NotModifiableElement>();
        public Func<Element, bool> specialFunc { get; set; } = null;
        public Func<NotModifiableElement, string> specialToString { get; set; } = null;

        

        private NotModifiableSingleton()
        {
        }

        /// <summary>
        /// Return a instance.
        /// </summary>
        public static NotModifiableSingleton Instance
        {
            get
            {
                return instance;
            }
        }
		
		public void AddElement(Element e)
		{
            if (e == null) return;
            // Duplicates are judged by element id through NotModifiableElement.Equals. An element
            // that is no longer valid never compares equal, so it is appended on every call. Each
            // wrapper queries the checkout status, so a new element is queried twice.
            if (!_notModifiableElements.Contains(new NotModifiableElement(e))) _notModifiableElements.Add(new NotModifiableElement(e));
			
		}
		public void ClearCache()
		{
            _notModifiableElements.Clear();
		}
        /// <summary>
        /// Returns a list of all elements that are not modifiable, as determined by reportFilter.
        /// </summary>
        /// <returns></returns>
        public List<NotModifiableElement> GetFilteredElements()
        {
            if (_notModifiableElements == null) return new List<NotModifiableElement>();
            IEnumerable<NotModifiableElement> filteredElements = _notModifiableElements;
            if (reportFilter != null) filteredElements = filteredElements.Where(reportFilter).ToList();

            return filteredElements.ToList();
        }

        public void Report()
        {
            if (_notModifiableElements == null) return;
            if (_notModifiableElements.Count == 0) return;
            if (reportFilter != null)
            { 
                List<NotModifiableElement> filteredElements = _notModifiableElements.Where(reportFilter).ToList();
                // The filtered list replaces the cache, so later calls to GetFilteredElements or
                // Report see only elements that passed this filter.
                _notModifiableElements = filteredElements;
            }
            NotModifiableReportViewModel vmNotModifiable = new NotModifiableReportViewModel(_notModifiableElements, null);
            NotModifiableReportView viewNotModifiable = new NotModifiableReportView(vmNotModifiable);
            viewNotModifiable.ShowDialog();
            return;
        }

        public void StartSpecialCheck(Func<Element, bool> specialFunc)
        {
            // Clearing before setting the predicate keeps results from an earlier check out of the
            // next SpecialReport.
            this.ClearSpecialCache();
            this.specialFunc = specialFunc;
        }

        private void ClearSpecialCache()
        {
            _specialNotModifiableElements.Clear();
        }

        /// <summary>
        /// Adds the element each time the predicate holds, without the duplicate check that
        /// AddSpecialElement makes. Returns false for a null element or when no predicate is set,
        /// for example after SpecialReport.
        /// </summary>
        public bool SpecialCheck(Element e)
        {
            if (e == null) return false;
            if (specialFunc != null)
                if (specialFunc(e))
                {
                    _specialNotModifiableElements.Add(new NotModifiableElement(e));
                    return true;
                }
            return false;
        }

        public void AddSpecialElement(Element e)
        {
            if (e == null) return;
            if (!_specialNotModifiableElements.Contains(new NotModifiableElement(e)))
                _specialNotModifiableElements.Add(new NotModifiableElement(e));
        }

        private string specialToStringFunc(NotModifiableElement e)
        {
            if (specialToString != null) return specialToString(e);
            else return e.ToString();
        }

        public void SpecialReport(string errorMessage, string commandName = "Calculate")
        {
            if (_specialNotModifiableElements == null) return;
            if (_specialNotModifiableElements.Count == 0) return;
            
            // Clearing the predicate here makes SpecialCheck return false until StartSpecialCheck
            // sets a new one. When the cache is empty, the method returns above and the predicate
            // stays set.
            specialFunc = null;


            // Distinct owners are gathered and then sorted. For example, owners B, A, B become A,
            // B, which selects the multi-line message below.
            List<string> owners = new List<string>();
            foreach (NotModifiableElement e in _specialNotModifiableElements)
            {
                if (!owners.Contains(e.Owner))
                {
                    owners.Add(e.Owner);
                }
            }
            owners.Sort();

            // With no owner recorded, this generic text stays. With one owner, the owner is named
            // inline. With more than one, each owner gets its own indented line.
            string ownerMessage = "Elements are checked out by other users.";
            if (owners.Count > 1)
            {
                ownerMessage = "Elements are checked out by the following users:\n";
                foreach (string s in owners)
                {
                    ownerMessage += $"\n    {s}";
                }
            }
            else if (owners.Count > 0)
            {
                ownerMessage = $"Elements are checked out by user {owners.First()}.";
            }


            DMUtil.MessageBox(
                errorMessage + $"\n\n{ownerMessage}" +
                $"\n\nChanges to the model were saved." +
                $"\n\nTo update the checked-out elements, have the other user relinquish all their elements. You can then run the \"{commandName}\" command again to update them.");
            // The cache and formatter are reset only after the message box call returns, so each
            // batch is reported once.
            _specialNotModifiableElements.Clear();
            specialToString = null;
            return;
        }
    }

    public class NotModifiableElement : IEquatable<NotModifiableElement>
    {
        public Element eNotModifiable { get; private set; }
        public string Owner { get; private set; }

        public string NameSuffix { get; set; } = "";

        private string _name = "";

        public string LastModifedDate => lastModifieddate();

        /// <summary>
        /// Owner and name are read once here, so later changes to the element do not show in Owner
        /// or Name. A null or invalid element gets empty strings.
        /// </summary>
        public NotModifiableElement(Element e)
        {
            this.eNotModifiable = e;
            if (e == null || !e.IsValidObject)
            {
                this.Owner = "";
                this._name = "";
            }
            else
            {
                WorksharingUtils.GetCheckoutStatus(eNotModifiable.Document, eNotModifiable.Id, out string owner);
                this.Owner = owner;

                this._name = eNotModifiable.Name;
            }
        }

        public static NotModifiableElement Create(ElementRow row)
        {
            return new NotModifiableElement(row.e);
        }

        /// <summary>
        /// Returns the string value of the element's DMP.DMET_LastModified parameter. Returns an
        /// empty string when the element is null or invalid, the parameter is missing, or reading
        /// it throws.
        /// </summary>
        private string lastModifieddate()
		{
            string last_modified_date = "";
            if (eNotModifiable == null || !eNotModifiable.IsValidObject) { return last_modified_date; }
            try
            {
                Parameter lastModParameter = eNotModifiable.get_Parameter(DMP.DMET_LastModified);
                if (lastModParameter != null)
                {
                    last_modified_date = lastModParameter.AsString();
                }
            }
            catch (Exception)
            {

            }
            return last_modified_date;

        }

        /// <summary>
        /// Gets the name of the element, augmented with the name suffix.
        /// </summary>
        public string Name
        {
            get => _name + this.NameSuffix;
        }

        public void SetName(string name)
        {
            this._name = name;
        }

        public override string ToString()
        {
            if (eNotModifiable == null)
            {
                return "Element is null";
            }
            if (!eNotModifiable.IsValidObject)
            {
                return "Element is invalid";
            }
            return $"{eNotModifiable.Name} is a {lastModifieddate()}";
        }

        public bool Equals(NotModifiableElement other)
        {

            if (other == null) return false;
            // A null or invalid element on either side makes the pair unequal, even when an
            // instance is compared with itself.
            if (eNotModifiable == null || !eNotModifiable.IsValidObject
                || other.eNotModifiable == null || !other.eNotModifiable.IsValidObject)
            {
                return false;
            }
            
            if (eNotModifiable.Id.GetIntValue() == other.eNotModifiable.Id.GetIntValue()) return true;
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is NotModifiableElement)) return false;
            return Equals(obj as NotModifiableElement);
        }

        public override int GetHashCode()
        {
            if (eNotModifiable == null)
            {
                return 0;
            }
            return eNotModifiable.GetHashCode();
        }

        public static bool operator ==(NotModifiableElement object1, NotModifiableElement object2)
        {
            // Casting to object avoids recursing into this operator. Object.Equals then gives true
            // for two nulls and false when only one is null.
            if (((object)object1 == null) || ((object)object2 == null))
                return Object.Equals(object1, object2);

            return object1.Equals(object2);
        }

        public static bool operator !=(NotModifiableElement object1, NotModifiableElement object2)
        {
            if (((object)object1 == null) || ((object)object2 == null))
                return !Object.Equals(object1, object2);

            return !(object1.Equals(object2));
        }

    }
}
