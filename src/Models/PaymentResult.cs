/*
 * Data holders: PaymentState pairs an order id with a numeric state code, and PaymentURL holds a
 * resident's order id, bank invoice id and the form, success, fail and return URLs.
 */
namespace RalriVel.Models
{
	public class PaymentState
	{
	    public string OrderId { get; set; }
	    public int OrderState { get; set; }
	}

	public class PaymentURL
	{
	    public int ResidentId { get; set; }
	    public string OrderId { get; set; }
	    public string FormURL { get; set; }
	    public string SuccessURL { get; set; }
	    public string FailURL { get; set; }
	    public string ReturnURL { get; set; }
	    public string BankInvoiceId { get; set; }
	}
}
