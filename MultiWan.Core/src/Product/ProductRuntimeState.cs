/*
 * Seven runtime states; Inactive is 0, so a default value means Inactive.
 */
namespace MultiWan.Core.Product;

public enum ProductRuntimeState { Inactive, Activating, Active, Degraded, Deactivating, RecoveryRequired, Faulted }
