/*
 * Re-raises collection change notifications so each subscriber runs on its own thread. A handler
 * whose target is a WPF DispatcherObject owned by another thread is invoked synchronously through
 * that object's dispatcher at DataBind priority; other handlers are called directly.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Onvif_IP_Camera_Manager.Model.Data
{
    /// <summary>
    /// Class for observable list 
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // BlockReentrancy marks the collection busy until every handler in the loop has run.
            using (BlockReentrancy())
            {
                var eventHandler = CollectionChanged;
                if (eventHandler == null)
                    return;
                var delegates = eventHandler.GetInvocationList();
                foreach (NotifyCollectionChangedEventHandler action in delegates)
                {
                    var dispatcherObject = action.Target as DispatcherObject;
                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, action, this, e);
                    else
                        action(this, e);
                }
            }
        }
    }
}
