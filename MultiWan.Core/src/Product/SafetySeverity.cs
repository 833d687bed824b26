/*
 * Three severities, Information lowest and Critical highest numerically.
 */
namespace MultiWan.Core.Product;

public enum SafetySeverity { Information, Warning, Critical }
