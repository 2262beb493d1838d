namespace TIFQueueProcessor
{
    /// <summary>
    /// Entity types of a queue item; each member name is a code of table tif_entity_type.
    /// </summary>
    public enum TIFEntityType
    {
        ESSK_GROUP,
        ESSK_SUBJECT
    }

    /// <summary>
    /// States of a queue item; each member name is a code of table tif_queue_status.
    /// </summary>
    public enum TIFQueueStatus
    {
        WAITING,
        WAITING_FOR_RESPONSE,
        SUCCESS,
        FAILED
    }
}
