// Os testes mudam DC2C_DATA (variável do processo), por isso correm um de cada vez.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
