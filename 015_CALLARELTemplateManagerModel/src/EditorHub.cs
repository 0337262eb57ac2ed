using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using NLog;
using CALLAREL.SignalR;
using System;
using System.Threading.Tasks;


namespace CALLAREL.TemplateManagerModel
{
  /// <summary>
  /// Static Send methods go through HubContext, so server code outside a hub call can broadcast
  /// too.
  /// </summary>
  public class EditorHub : CallarelHub<EditorHub>
  {


    private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

    public static Task SendItemAddedAsync(Guid id, string displayName, string templateType = null)
    {
      _logger.Trace("EditorHub SendItemAddedAsync {0} {1} {2}", id, displayName, templateType);
      // Goes to all clients, the sender included; templateType is null unless given.
      return HubContext.Clients.All.OnItemAdded(id, displayName, templateType);
    }

    public static Task SendItemUpdatedAsync(Guid id)
    {
      _logger.Trace("Sending ItemUpdated {0}", id);
      return HubContext.Clients.All.OnItemUpdated(id);
    }

    public static Task SendItemDeletedAsync(Guid id)
    {
      _logger.Trace("Sending ItemDeleted {0}", id);
      return HubContext.Clients.All.OnItemDeleted(id);
    }

    public static Task SendItemUndeletedAsync(Guid id)
    {
      _logger.Trace("Sending ItemUnDeleted {0}", id);
      return HubContext.Clients.All.OnItemUndeleted(id);
    }


    /// <summary>
    /// Informs other instances of the same Template that it has been opened
    /// but allows the opening instance to continue editing
    /// 
    /// Used by Syncronization
    /// </summary>
    /// <param name="id">Template Id</param>
    public void ItemViewed(Guid id)
    {

      _logger.Trace("Sending itemViewed {0}", id);
      // Others excludes the caller, so the viewing instance keeps editing.
      Clients.Others.OnItemViewed(id);

    }

    /// <summary>
    /// Informs all other users that the Template has been opened
    /// and that they should not try to edit it
    /// 
    /// Used by Open/Closed
    /// </summary>
    /// <param name="id">Template Id</param>
    public void ItemOpened(Guid id)
    {

      _logger.Trace("Sending ItemOpened {0}", id);
      Clients.Others.OnItemOpened(id);
    }

    public void RequestBlockOpen(Guid id)
    {
      _logger.Trace("Sending RequestBlockOpen {0}", id);
      // The caller's address and user go with the request so others can show who holds the
      // template.
      var ipAddress = GetIpAddress();
      var loggedInUser = GetLoggedInUser();

      Clients.Others.OnRequestBlockOpen(id, ipAddress, loggedInUser);
    }

    /// <summary>
    /// Informs other instances of the same Template that it has been opened
    /// and that they should refresh their data, so they stays in sync.
    /// If another instance has the Template mark as Opened, all other instances
    /// have their UI blocked
    /// 
    /// Used by Opened
    /// </summary>
    /// <param name="id">Template Id</param>
    public void IdentifyItemInUse(Guid id)
    {
      _logger.Trace("Sending ItemIdentifyInUse {0}", id);
      var ipAddress = GetIpAddress();
      var loggedInUser = GetLoggedInUser();

      // Only other connections hear this; the caller needs no reply about its own use.
      Clients.Others.OnIdentifyItemInUse(id, ipAddress, loggedInUser);
    }

    /// <summary>
    /// Tell other instances that the Template has been updated
    /// and they should refresh if they are not already
    /// </summary>
    /// <param name="id">Templates Id</param>
    public void ItemUpdated(Guid id)
    {
      _logger.Trace("Called ItemUpdated {0}", id);

      // The returned task is not awaited, so a failed send does not reach the caller.
      SendItemUpdatedAsync(id);
    }

    /// <summary>
    /// Inform other instances that the Template has had its Editing
    /// status removed
    /// 
    /// User by Close
    /// </summary>
    /// <param name="id">Template Id</param>
    public void ItemAbandoned(Guid id)
    {
      _logger.Trace("Called ItemAbandoned {0}", id);

      // Only others are told; the closing client already knows it let go.
      Clients.Others.OnItemAbandoned(id);
    }

    /// <summary>
    /// Tells other sessions that a new Temaplte has been added
    /// </summary>
    /// <param name="id">Template Id</param>
    /// <param name="displayName">Template display name</param>
    public void ItemAdded(Guid id, string displayName)
    {
      _logger.Trace("Called ItemAdded {0} {1}", id, displayName);

      // Calls the static sender, so this broadcast also reaches the caller, unlike the Others
      // calls.
      SendItemAddedAsync(id, displayName);
    }

    /// <summary>
    /// Tells other sessions that a new Template has been added
    /// </summary>
    /// <param name="id">Template Id</param>
    public void ItemAdded(Guid id)
    {
      _logger.Trace("Called ItemAdded {0} {1}", id, "with no displayName");

      // With no name or type both are sent as null, which clients must handle.
      SendItemAddedAsync(id, null, null);
    }


    /// <summary>
    /// Tell other sessions that a force close is occuring
    /// </summary>
    /// <param name="id">Template Id</param>
    public void ForceClose(Guid id)
    {
      _logger.Trace("Called ItemForceClosed {0}", id);

      // The caller starting the force close is left out.
      Clients.Others.OnForceClose(id);
    }
  }
}
