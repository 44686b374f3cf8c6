/*
 * A small message passed to ApartmentSecurityService.SendNotification, such as the tray menu's
 * "RefreshDashboard" request.
 */
namespace ApartmentSecurityPlugin
{
    /// <summary>
    /// Carries one value, fixed when the message is made.
    /// </summary>
    public class NotificationMessage<T>
    {
        public NotificationMessage(T content)
        {
            Content = content;
        }

        /// <summary>The value given to the constructor, e.g. "RefreshDashboard".</summary>
        public T Content { get; }
    }
}
