/*
 * Three IPv6 statuses; an unset value reads as NotApplicable.
 */
namespace MultiWan.Core.Product;

public enum Ipv6ProductStatus { NotApplicable, SafetyOnly, Blocked }
