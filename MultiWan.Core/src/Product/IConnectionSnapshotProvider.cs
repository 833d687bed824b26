/*
 * Supplies a ConnectionSnapshot through its single Capture method.
 */
namespace MultiWan.Core.Product;

public interface IConnectionSnapshotProvider { ConnectionSnapshot Capture(); }
