# Sends one reply with two users, as a connector script does.
Import-Module "$PSScriptRoot/../src/bin/Debug/net10.0/RabbitMQOperator.dll"

$request = '{"RequestId":"req-1","TypeId":"org.openiam.UserSearchRequest","IdentityValue":"jdoe","CorrelationID":"corr-1"}'
$users = '[{"login":"jdoe","name":"John Doe"},{"login":"asmith","name":"Ann Smith"}]'

Send-ToOpenIAM -RequestParamsJson $request -UserResult $users -Operation "SEARCH"
