/*
 * Collects errors so they can be reported as one message. MultiError keeps an ordered list that
 * allows duplicates and numbers its entries from 1 in FullMessage. ErrorNotifications keeps one
 * error per string key in a ConcurrentDictionary, so saving under an existing key replaces the
 * earlier error, and Error() folds all of them into a single Errors.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace common_agent
{
    public class MultiError
    {
        private readonly List<Errors> _errors;
        
        public MultiError()
        {
            _errors = new List<Errors>();
        }

        public void Append(Errors err)
        {
            _errors.Add(err);
        }
        
        public void Remove(Errors err)
        {
            // List.Remove drops only the first entry equal to err and does nothing if none
            // matches.
            _errors.Remove(err);
        }

        public int Count()
        {
            return _errors.Count;
        }

        public Errors[] ToArray()
        {
            return _errors.ToArray();
        }

        public string[] Messages()
        {
            var messages = new List<string>();
            foreach (var error in _errors)
            {
                messages.Add(error.Message);
            }

            return messages.ToArray();
        }
        
        public string FullMessage()
        {
            if (Count() == 0)
                return "";

            // Example: with errors whose messages are "a" and "b" the result is "Errors (2):\n\t1:
            // a\n\t2: b"; with no errors it is the empty string.
            var message = $"Errors ({Count()}):";
            var messages = Messages();
            
            for(var i = 0; i < Count(); ++i)
                message += $"\n\t{i+1}: {messages[i]}";

            return message;
        }
        
        public void Reset()
        {
            _errors.Clear();
        }
    }
    
    public class ErrorNotifications
    {
        private readonly ConcurrentDictionary<string, Errors> _notifications;

        public ErrorNotifications()
        {
            _notifications = new ConcurrentDictionary<string, Errors>();
        }

        public bool Contains(string key)
        {
            return _notifications.ContainsKey(key);
        }

        public void Save(string key, Errors error)
        {
            _notifications.AddOrUpdate(key, error, (k, _) => error);
        }
        
        public void Remove(string key)
        {
            _notifications.TryRemove(key, out _);
        }

        public int Count()
        {
            return _notifications.Count;
        }

        public string Message()
        {
            if (Count() == 0)
                return "";

            var message = $"Errors ({_notifications.Count}):";
            var n = 1;

            // Iterates a snapshot array, so concurrent Save or Remove calls cannot disturb the
            // loop; entries come in the dictionary's own order, not sorted by key.
            foreach (var (key, error) in _notifications.ToArray())
            {
                message += $"\n\t({n}) {key}: {error.Message}";
                n++;
            }
            
            return message;
        }

        public Errors Error()
        {
            // Null here means there is nothing to report, matching the null-for-success convention
            // of the other methods that return Errors.
            if (Count() == 0)
                return null;

            return new Errors(Message());
        }

        public void Reset()
        {
            _notifications.Clear();
        }
    }
}
