/*
 * Plain data holder for one resident's contract balance, bonuses, cost, payment dates, offer
 * details and saved card bindings. Dates and the offer id are nullable, and CardBindings stays
 * null unless it is set.
 */
using System;
using System.Collections.Generic;

namespace RalriVel.Models;

public class BalanceInfo
{
    public int ResidentId { get; set; }
    public decimal Balance { get; set; }
    public decimal Bonuses { get; set; }
    public decimal Cost { get; set; }
    public int ContractId { get; set; }
    public string ContractNumber { get; set; }
    public DateTime? PaymentExpires { get; set; }
    public DateTime? PaymentPromise { get; set; }
    public int? OfferId { get; set; }
    public string OfferText { get; set; }
    public decimal RecommendedAmount { get; set; }
    public string PayerName { get; set; }
    public string ContractInfo { get; set; }
    public string ContractInfo2 { get; set; }
    public string ContractInfo3 { get; set; }
    public DateTime? StartProvide { get; set; }
    public List<CardBindingDTO> CardBindings { get; set; }
}
