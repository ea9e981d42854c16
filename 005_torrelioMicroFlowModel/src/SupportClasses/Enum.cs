namespace torrelio.MicroFlow.Model.SupportClasses
{
    public static class Enum
    {
        /// <summary>
        /// Status de MicroFlowProcess; a Schedule inicia os seus processos com o mesmo valor 0.
        /// </summary>
        public static class ProcessStatus
        {
            public const int Start = 0;
        }
    }
}
