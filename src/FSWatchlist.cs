namespace com.dorsator.sync {
	/** FSWatchlist - the list of file system watches handed to SyncIF.Sync()
	 * 
	 * BTSyncIF's engine watches its folders itself, so it reads nothing from this list.
	 */
	public class FSWatchlist {
	}
}
