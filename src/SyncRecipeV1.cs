using System.Collections.Generic;

namespace com.dorsator.apiclient
{
    /// <summary>
    /// SyncRecipeV1: the folders a user syncs, as the hub hands them out. Each bucket id maps to the
    /// bucket's "name", its "sync_secret" and the local "target_folder" it is synced into.
    /// </summary>
    public class SyncRecipeV1
    {
        public Dictionary<string, Dictionary<string, string>> buckets = new Dictionary<string, Dictionary<string, string>>();
    }
}
