/*
 * Outcome codes for account operations; Success is zero, all others indicate failure.
 */
namespace Renvolia.Payment.Pmv
{
	public enum TransactionErrorCode
	{
		Success = 0,
		NotEnoughCredits,
		OverQuota,
		AccountLocked,
		OperationNotAllowed,
		SystemFailure,
		OperationAborted,
		PMV_NOT_FOUND,
		PAYMENT_INITIATED,
		NotEnoughMasters
	}
}
