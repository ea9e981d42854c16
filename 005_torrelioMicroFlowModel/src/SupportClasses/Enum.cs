namespace torrelio.MicroFlow.Model.SupportClasses
{
    public static class Enum
    {
        /// <summary>
        /// Status de MicroFlowProcess ao iniciar um workflow.
        /// </summary>
        public static class ProcessStatus
        {
            public const int Start = 0;
        }
    }
}
