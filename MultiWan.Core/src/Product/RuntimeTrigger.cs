/*
 * Twelve runtime triggers without explicit values, numbered from 0 in declaration order.
 */
namespace MultiWan.Core.Product;

public enum RuntimeTrigger { Activate, ActivationSucceeded, ActivationDegraded, Deactivate, DeactivationSucceeded, HealthDegraded, HealthRecovered, RecoveryRequired, Recover, RecoverySucceeded, Fail, Synchronize }
