/*
 * Keeps one tag's definition and latest value, and records with IsDirty whether a value has
 * arrived since the last MarkClean. UpdateValueIfNew accepts only changed, valid values, marks the
 * tag dirty and passes the value to the Logger when one exists. The Logger is built with
 * PersistValue as its callback, so what it hands back goes to LoggedValuePersistor under this
 * tag's definition.
 */
using System;
using Awesome.Data;

namespace Awesome.Communication.Client
{
    class RegisteredTag
    {
        private TagDefinition _tagDefinition;

        public TagDefinition TagDefinition
        {
            get { return _tagDefinition; }
            set { _tagDefinition = value; }
        }

        private object _value;
        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
        
        private bool _isDirty;
        public bool IsDirty
        {
            get { return _isDirty; }
            private set { _isDirty = value; }
        }

        private TagLogger _logger;
        public TagLogger Logger
        {
            get { return _logger; }
            private set { _logger = value; }
        }


        public RegisteredTag(TagDefinition tagDefinition)
        {
            TagDefinition = tagDefinition;

            // The logger may come back null, which is why later calls check it before use.
            Logger = TagLogger.Create(tagDefinition, PersistValue);
        }


        public bool UpdateValueIfNew(Object value)
        {
            // The comparison uses the stored object's Equals, so a boxed int 5 equals a new boxed
            // int 5, but an int 5 does not equal a long 5. A null stored value never counts as
            // unchanged.
            if (Value != null && Value.Equals(value))
            {
                return false;
            }

            // The value is stored before validation, so a rejected null for a non-string tag still
            // replaces the old value while the call returns false.
            Value = value;
            if (!ValidateValue())
            {
                return false;
            }

            if (Logger != null)
            {
                Logger.UpdateValue(Value, DateTime.UtcNow, true);
            }

            return IsDirty = true;
        }

        private bool ValidateValue()
        {
            // String tags turn null into an empty string, so they still hold a value and can be
            // marked dirty.
            if (Value == null && TagDefinition.IsString)
            {
                Value = String.Empty;
            }

            return Value != null;
        }

        public void MarkClean()
        {
            IsDirty = false;
        }
        
        public void MarkDirty()
        {
            if (!IsDirty)
            {
                // A tag that has never had a value stays clean, so MarkDirty does nothing for it.
                IsDirty = Value != null;
            }
        }


        private void PersistValue(object value, DateTime timeUtc)
        {
            LoggedValuePersistor.LogValue(TagDefinition, value, timeUtc);
        }
    }
}
