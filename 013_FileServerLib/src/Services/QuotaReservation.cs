/*
 * Holds per-root reserved byte and file counts and hands them back to the owning service when
 * disposed.
 */
namespace FileServerLib.Services
{
    public sealed class QuotaReservation : System.IDisposable
    {
        private readonly QuotaService _owner;
        private (string RootPath, long Bytes, long Files)[]? _items;
        internal QuotaReservation(QuotaService owner, (string RootPath, long Bytes, long Files)[] items) { _owner = owner; _items = items; }
        /// <summary>
        /// The atomic swap to null makes repeated or concurrent Dispose calls release the items
        /// only once.
        /// </summary>
        public void Dispose() { var taken = System.Threading.Interlocked.Exchange(ref _items, null); if (taken != null) _owner.Release(taken); }
    }
}
