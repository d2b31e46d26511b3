using System.Collections.Generic;

namespace EPiServer.Migration
{
    /// <summary>
    /// Contains validation result for the migration context
    /// </summary>
    public class ValidationResult
    {
        private List<string> _generalErrors = null;
        private List<string> _targetErrors = null;
        private List<string> _sourceErrors = null;
        private List<string> _warnings = null;
        private bool _valid = false;

        /// <summary>
        /// Returns the list, creating it first if it is null.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<string> GetListSafe(ref List<string> list)
        {
          // The new list is written back through ref into the backing field, so items added to the
          // returned list stay with this result.
          if(list==null)
            list = new List<string>();

          return list;
        }

        /// <summary>
        /// Gets a list of general errors. E.g. missing EPiServerDB connection string
        /// </summary>
        public List<string> GeneralErrors
        {
            get { return GetListSafe(ref _generalErrors); }
            // Assigning null is allowed; the next get then returns a fresh empty list, never null.
            internal set { _generalErrors = value; }
        }

        /// <summary>
        /// Gets a list of erorrs regarding the target site.
        /// </summary>
        public List<string> TargetErrors
        {
            get { return GetListSafe(ref _targetErrors); }
            internal set { _targetErrors = value; }
        }

        /// <summary>
        /// Gets a list of errors regarding the source site.
        /// </summary>
        public List<string> SourceErrors
        {
            get { return GetListSafe(ref _sourceErrors); }
            internal set { _sourceErrors = value; }
        }

        /// <summary>
        /// Gets a list of warnings.
        /// </summary>
        public List<string> Warnings
        {
            get { return GetListSafe(ref _warnings); }
            internal set { _warnings = value; }
        }

        /// <summary>
        /// Set apart from the error lists and false until assigned, so having no errors does not by
        /// itself make the result valid.
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
            internal set { _valid = value; }
        }
    }
}
